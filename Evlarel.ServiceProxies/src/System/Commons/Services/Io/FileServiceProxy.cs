/*
 * Forwards IFileService calls to a remote service through RemotingProxyBase, passing Invoke the
 * numbers 1 to 6 in declaration order. These calls check, write, read, delete, move and copy
 * files. Each method builds a TagInfo for every parameter, a parallel array of values and a return
 * tag, then wraps them in a CallMessage. Every method except Exists returns a FileSystemError
 * enum, whose tag carries an Int32 ElementTag with no CLR type. Read is the only method here with
 * out parameters: it leaves their value slots empty and copies the results back from the
 * response's OutArgs after Invoke returns.
 */
namespace Evlarel.System.Commons.Services.Io
{
    using Ade.CommonRemoting;
    using Ade.CommonRemoting.Internal;
    using Ade.CommonRemoting.Services;

    public class FileServiceProxy : RemotingProxyBase, IFileService
    {
        /// <summary>
        /// The interface type and the "Evlarel" name are handed to the base class, which uses them to
        /// address the remote service.
        /// </summary>
        public FileServiceProxy()
            : base(typeof(IFileService), "Evlarel")
        {

        }

        /// <summary>
        /// Unlike the other methods here it returns Boolean rather than FileSystemError; its
        /// unboxing cast throws if ReturnValue is null.
        /// </summary>
        public bool Exists(global::System.String path)
        {
            var argTags = new TagInfo[1];
            argTags[0] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            var argValues = new object[1];
            argValues[0] = path;
            var returnTag = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 1);
            return (global::System.Boolean)responseMessage.ReturnValue;
        }
        /// <summary>
        /// Four tags give, in order, the path string, the overwrite flag, the TraitItem array and
        /// the Stream; argTags and argValues positions must match that parameter order.
        /// </summary>
        public Evlarel.System.Commons.Services.Io.FileSystemError Write(global::System.String filePath, global::System.Boolean overwrite, Evlarel.System.Commons.Services.Io.TraitItem[] traitItems, global::System.IO.Stream data)
        {
            var argTags = new TagInfo[4];
            argTags[0] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            argTags[1] = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            // This array tag is Copied, unlike the SharedByRef string arrays in the other proxies,
            // and its ElementTag describes each TraitItem as a ClassObject.
            argTags[2] = new TagInfo(CoreType.Array, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.TraitItem[]), false);
                        argTags[2].ElementTag = new TagInfo(CoreType.ClassObject, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.TraitItem), false);
                        // FieldCount goes on the element tag because it describes each TraitItem,
                        // not the array; Read sets the same value for the same element type, and
                        // the two should stay in step.
                        argTags[2].ElementTag.FieldCount = 2;
// The Stream is tagged as an ObjectReference, not an array or class object, and marked Copied.
argTags[3] = new TagInfo(CoreType.ObjectReference, AdeMarshalType.Copied, typeof(global::System.IO.Stream), false);
            var argValues = new object[4];
            argValues[0] = filePath;
            argValues[1] = overwrite;
            argValues[2] = traitItems;
            argValues[3] = data;
            // Enum results are tagged CoreType.Enum with an Int32 ElementTag whose CLR type is
            // null; every FileSystemError, Traits and Permissions tag in these proxies uses this
            // same pair.
            var returnTag = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.FileSystemError), false);
                        returnTag.ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);

            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 2);
            // Casting object to FileSystemError is an unboxing conversion, so a null ReturnValue
            // throws NullReferenceException.
            return (Evlarel.System.Commons.Services.Io.FileSystemError)responseMessage.ReturnValue;
                    }
        /// <summary>
        /// Takes a Traits value and a path as inputs and hands back the stream and trait items
        /// through out parameters; all four positions get tags, so the out values keep their
        /// parameter indexes 2 and 3.
        /// </summary>
        public Evlarel.System.Commons.Services.Io.FileSystemError Read(Evlarel.System.Commons.Services.Io.Traits fileTraits, global::System.String filePath, out global::System.IO.Stream data, out Evlarel.System.Commons.Services.Io.TraitItem[] traitItems)
        {
            var argTags = new TagInfo[4];
            argTags[0] = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.Traits), false);
                        argTags[0].ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);
argTags[1] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
// The final true argument appears only on the tags of out parameters in these proxies, here for
// data and below for traitItems.
argTags[2] = new TagInfo(CoreType.ObjectReference, AdeMarshalType.Copied, typeof(global::System.IO.Stream), true);
argTags[3] = new TagInfo(CoreType.Array, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.TraitItem[]), true);
                        argTags[3].ElementTag = new TagInfo(CoreType.ClassObject, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.TraitItem), false);
                        argTags[3].ElementTag.FieldCount = 2;
            // Only slots 0 and 1 are filled; slots 2 and 3 stay null because they belong to the
            // out parameters.
            var argValues = new object[4];
            argValues[0] = fileTraits;
            argValues[1] = filePath;
            var returnTag = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.FileSystemError), false);
                        returnTag.ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);

            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 3);
            // OutArgs is cast to object[] and indexed by parameter position, so data comes from
            // index 2 and traitItems from index 3, not from 0 and 1. Both out parameters are
            // assigned whatever FileSystemError comes back.
            data = (global::System.IO.Stream)(((object[])responseMessage.OutArgs)[2]);
            traitItems = (Evlarel.System.Commons.Services.Io.TraitItem[])(((object[])responseMessage.OutArgs)[3]);
            return (Evlarel.System.Commons.Services.Io.FileSystemError)responseMessage.ReturnValue;
                    }
        /// <summary>
        /// Single path argument with a FileSystemError result, built the same way as Write's return
        /// tag.
        /// </summary>
        public Evlarel.System.Commons.Services.Io.FileSystemError Delete(global::System.String filePath)
        {
            var argTags = new TagInfo[1];
            argTags[0] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            var argValues = new object[1];
            argValues[0] = filePath;
            var returnTag = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.FileSystemError), false);
                        returnTag.ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);

            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 4);
            return (Evlarel.System.Commons.Services.Io.FileSystemError)responseMessage.ReturnValue;
                    }
        /// <summary>
        /// Move and Copy take the same parameters (two Booleans, then source and destination paths)
        /// and build identical messages; the number passed to Invoke, 5 or 6, is the only
        /// difference.
        /// </summary>
        public Evlarel.System.Commons.Services.Io.FileSystemError Move(global::System.Boolean createDirectory, global::System.Boolean overwrite, global::System.String sourceFilePath, global::System.String destinationFilePath)
        {
            var argTags = new TagInfo[4];
            argTags[0] = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            argTags[1] = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            argTags[2] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            argTags[3] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            var argValues = new object[4];
            argValues[0] = createDirectory;
            argValues[1] = overwrite;
            argValues[2] = sourceFilePath;
            argValues[3] = destinationFilePath;
            var returnTag = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.FileSystemError), false);
                        returnTag.ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);

            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 5);
            return (Evlarel.System.Commons.Services.Io.FileSystemError)responseMessage.ReturnValue;
                    }
        /// <summary>
        /// The two Booleans and the two paths share types, so swapping them at a call site still
        /// compiles; the order createDirectory, overwrite, source, destination is what the tags and
        /// values encode.
        /// </summary>
        public Evlarel.System.Commons.Services.Io.FileSystemError Copy(global::System.Boolean createDirectory, global::System.Boolean overwrite, global::System.String sourceFilePath, global::System.String destinationFilePath)
        {
            var argTags = new TagInfo[4];
            argTags[0] = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            argTags[1] = new TagInfo(CoreType.Boolean, AdeMarshalType.Copied, typeof(global::System.Boolean), false);
            argTags[2] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            argTags[3] = new TagInfo(CoreType.String, AdeMarshalType.SharedByRef, typeof(global::System.String), false);
            var argValues = new object[4];
            argValues[0] = createDirectory;
            argValues[1] = overwrite;
            argValues[2] = sourceFilePath;
            argValues[3] = destinationFilePath;
            var returnTag = new TagInfo(CoreType.Enum, AdeMarshalType.Copied, typeof(Evlarel.System.Commons.Services.Io.FileSystemError), false);
                        returnTag.ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.Copied, null, false);

            var callMessage = new CallMessage(argTags, argValues, returnTag);
            var responseMessage = Invoke(callMessage, 6);
            return (Evlarel.System.Commons.Services.Io.FileSystemError)responseMessage.ReturnValue;
                    }
    }
}
