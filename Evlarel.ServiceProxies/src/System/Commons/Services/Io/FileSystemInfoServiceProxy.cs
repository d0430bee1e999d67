/*
 * Forwards IFileSystemInfoService calls to a remote service through RemotingProxyBase, passing
 * Invoke the method numbers 1 to 7 in declaration order. Each method describes its parameters and
 * return value with TagInfo objects, stores the input values in a parallel array and wraps both in
 * a CallMessage. GetPermissions, GetFileSystemTraitsEntry and GetSpaceInfo also return data
 * through out parameters. Their value slots are left null, their tags are flagged true, and the
 * results are read back from OutArgs at the parameter's own index. Enum values such as Traits,
 * Permissions and FileSystemError all travel with an Int32 ElementTag.
 */
namespace Evlarel.System.Commons.Services.Io
{
    using Ade.CommonRemoting;
    using Ade.CommonRemoting.Internal;
    using Ade.CommonRemoting.Services;

    public class FileSystemInfoServiceProxy : RemotingProxyBase, IFileSystemInfoService
    {
        /// <summary>
        /// Apart from the interface type, passes the same base-class arguments as the other
        /// proxies; the "Evlarel" name is the same in all three.
        /// </summary>
        public FileSystemInfoServiceProxy()
            : base(typeof(IFileSystemInfoService), "Evlarel")
        {

        }

        /// <summary>
        /// No arguments; the Traits result is an enum, so its tag needs the same Int32 ElementTag
        /// as the FileSystemError tags.
        /// </summary>
        public Evlarel.System.Commons.Services.Io.Traits GetSupportedTraits()
        {
            var argTags = new TagInfo[0];
            var argValues = new object[0];
            var returnTag = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.Traits), false);
                        returnTag.ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);

            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 1);
            // An unboxing cast, so a null ReturnValue throws NullReferenceException rather than
            // yielding a default Traits value.
            return (Evlarel.System.Commons.Services.Io.Traits)responseMessage.ReturnValue;
                    }
        /// <summary>
        /// The permissions parameter has the same enum type as in AddPermissions and
        /// RemovePermissions, but its tag is flagged true as an out parameter and its value slot at
        /// index 1 stays null.
        /// </summary>
        public Evlarel.System.Commons.Services.Io.FileSystemError GetPermissions(global::System.String path, out Evlarel.System.Commons.Services.Io.Permissions permissions)
        {
            var argTags = new TagInfo[2];
            argTags[0] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            argTags[1] = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.Permissions), true);
                        argTags[1].ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);

            var argValues = new object[2];
            argValues[0] = path;
            var returnTag = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.FileSystemError), false);
                        returnTag.ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);

            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 2);
            // Read from OutArgs index 1, the out parameter's position; it is assigned whatever
            // FileSystemError comes back, and the unboxing cast throws if that slot is null.
            permissions = (Evlarel.System.Commons.Services.Io.Permissions)(((object[])responseMessage.OutArgs)[1]);
            return (Evlarel.System.Commons.Services.Io.FileSystemError)responseMessage.ReturnValue;
                    }
        /// <summary>
        /// AddPermissions and RemovePermissions send the same tags and values and differ only in
        /// the number passed to Invoke, 3 or 4.
        /// </summary>
        public Evlarel.System.Commons.Services.Io.FileSystemError AddPermissions(global::System.String path, Evlarel.System.Commons.Services.Io.Permissions permissions)
        {
            var argTags = new TagInfo[2];
            argTags[0] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            argTags[1] = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.Permissions), false);
                        argTags[1].ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);

            var argValues = new object[2];
            argValues[0] = path;
            argValues[1] = permissions;
            var returnTag = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.FileSystemError), false);
                        returnTag.ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);

            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 3);
            return (Evlarel.System.Commons.Services.Io.FileSystemError)responseMessage.ReturnValue;
                    }
        /// <summary>
        /// Identical to AddPermissions apart from the number 4, so the permissions value is sent
        /// unchanged and interpreted by the remote side.
        /// </summary>
        public Evlarel.System.Commons.Services.Io.FileSystemError RemovePermissions(global::System.String path, Evlarel.System.Commons.Services.Io.Permissions permissions)
        {
            var argTags = new TagInfo[2];
            argTags[0] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            argTags[1] = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.Permissions), false);
                        argTags[1].ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);

            var argValues = new object[2];
            argValues[0] = path;
            argValues[1] = permissions;
            var returnTag = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.FileSystemError), false);
                        returnTag.ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);

            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 4);
            return (Evlarel.System.Commons.Services.Io.FileSystemError)responseMessage.ReturnValue;
                    }
        /// <summary>
        /// The requested traits come first and the path second, the reverse of the path-first order
        /// used by GetPermissions and GetSpaceInfo.
        /// </summary>
        public Evlarel.System.Commons.Services.Io.FileSystemError GetFileSystemTraitsEntry(Evlarel.System.Commons.Services.Io.Traits traits, global::System.String path, out Evlarel.System.Commons.Services.Io.FileSystemTraitsEntry fileSystemTraitsEntry)
        {
            var argTags = new TagInfo[3];
            argTags[0] = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.Traits), false);
                        argTags[0].ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);
argTags[1] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
// This is a single class object rather than an array, so FieldCount is set on the tag itself
// instead of on an ElementTag; the value slot at index 2 stays null.
argTags[2] = new TagInfo(CoreType.ClassObject, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.FileSystemTraitsEntry), true);
                        argTags[2].FieldCount = 4;
            var argValues = new object[3];
            argValues[0] = traits;
            argValues[1] = path;
            var returnTag = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.FileSystemError), false);
                        returnTag.ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);

            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 5);
            // Taken from OutArgs index 2, matching the parameter position rather than a count of
            // out parameters.
            fileSystemTraitsEntry = (Evlarel.System.Commons.Services.Io.FileSystemTraitsEntry)(((object[])responseMessage.OutArgs)[2]);
            return (Evlarel.System.Commons.Services.Io.FileSystemError)responseMessage.ReturnValue;
                    }
        /// <summary>
        /// Follows the same pattern as GetFileSystemTraitsEntry with one input: the SpaceInfo out
        /// value sits at index 1 with its own FieldCount and is copied from OutArgs index 1.
        /// </summary>
        public Evlarel.System.Commons.Services.Io.FileSystemError GetSpaceInfo(global::System.String path, out Evlarel.System.Commons.Services.Io.SpaceInfo spaceInfo)
        {
            var argTags = new TagInfo[2];
            argTags[0] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            argTags[1] = new TagInfo(CoreType.ClassObject, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.SpaceInfo), true);
                        argTags[1].FieldCount = 3;
            var argValues = new object[2];
            argValues[0] = path;
            var returnTag = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.FileSystemError), false);
                        returnTag.ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);

            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 6);
            spaceInfo = (Evlarel.System.Commons.Services.Io.SpaceInfo)(((object[])responseMessage.OutArgs)[1]);
            return (Evlarel.System.Commons.Services.Io.FileSystemError)responseMessage.ReturnValue;
                    }
        /// <summary>
        /// No arguments. The result is a string array whose outer and element tags are both
        /// SharedByRef, the same shape ListSessions uses, and a null ReturnValue becomes a null
        /// array.
        /// </summary>
        public global::System.String[] GetRootDirectories()
        {
            var argTags = new TagInfo[0];
            var argValues = new object[0];
            var returnTag = new TagInfo(CoreType.Array, AdeMarshalType.SharedByRef, typeof(global::System.String[]), false);
                        returnTag.ElementTag = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);

            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 7);
            return (global::System.String[])responseMessage.ReturnValue;
                    }
    }
}
