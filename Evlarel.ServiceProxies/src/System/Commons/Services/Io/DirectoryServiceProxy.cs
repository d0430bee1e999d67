/*
 * Forwards directory operations (an existence check, create, delete, clear, move and copy) to a
 * remote IDirectoryService through RemotingProxyBase. Each forwarding method follows the same
 * steps: describe every argument with a TagInfo, place the arguments in an object array in the
 * same order, describe the return type, wrap all three in a CallMessage, and pass it to Invoke
 * with a number from 1 to 6 that differs per method. The result is then cast from ReturnValue back
 * to the declared type. The proxy has no fields of its own, so any connection state Invoke relies
 * on lives in the base class set up by the constructor. The two enumeration methods throw instead
 * of sending anything.
 */
namespace Evlarel.System.Commons.Services.Io
{
	public class DirectoryServiceProxy : global::Ade.CommonRemoting.Services.RemotingProxyBase, global::Evlarel.System.Commons.Services.Io.IDirectoryService
	{
		/// <summary>
		/// Hands the IDirectoryService type and the "Evlarel" string to RemotingProxyBase; nothing
		/// else is initialised here, so every method below depends on the base for Invoke.
		/// </summary>
		public DirectoryServiceProxy() : base(typeof(global::Evlarel.System.Commons.Services.Io.IDirectoryService), "Evlarel")
		{
		}

		public bool Exists(string path)
		{
			// The tag array and the value array are matched by index, so tag 0 describes value 0;
			// the path is tagged as a string reference marshalled by reference.
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false) };
			object[] mParameterValues = new object[1];
			// The path goes into the array unchanged: the proxy does no null, empty or format
			// check of its own.
			mParameterValues[0] = path;
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Boolean, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(bool), false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Exists is call number 1 in this proxy. Because ReturnValue is unboxed to bool, a
			// null result would throw NullReferenceException and a boxed value of another type
			// would throw InvalidCastException.
			return (bool)this.Invoke(callMessage, 1).ReturnValue;
		}

		public global::Evlarel.System.Commons.Services.Io.FileSystemError Create(string path)
		{
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false) };
			object[] mParameterValues = new object[1];
			mParameterValues[0] = path;
			// An enum return needs two tags: this one names FileSystemError as the type, and the
			// element tag set on the next line describes its values as Int32.
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Enum, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(global::Evlarel.System.Commons.Services.Io.FileSystemError), false);
			// ElementTag is assigned after the return tag is built and before the CallMessage is
			// created, so the message is given the complete description.
			mReturnValueTag.ElementTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Int32, global::Ade.CommonRemoting.AdeMarshalType.Value, null, false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Create is call number 2; the outcome of the operation comes back as a
			// FileSystemError value instead of a separate status.
			return (global::Evlarel.System.Commons.Services.Io.FileSystemError)this.Invoke(callMessage, 2).ReturnValue;
		}

		public global::Evlarel.System.Commons.Services.Io.FileSystemError Delete(string path)
		{
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false) };
			object[] mParameterValues = new object[1];
			mParameterValues[0] = path;
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Enum, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(global::Evlarel.System.Commons.Services.Io.FileSystemError), false);
			mReturnValueTag.ElementTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Int32, global::Ade.CommonRemoting.AdeMarshalType.Value, null, false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Delete builds exactly the same tags as Create, so number 3 is the only part of the
			// message that sets it apart from Create and Clear.
			return (global::Evlarel.System.Commons.Services.Io.FileSystemError)this.Invoke(callMessage, 3).ReturnValue;
		}

		public global::Evlarel.System.Commons.Services.Io.FileSystemError Clear(string path)
		{
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false) };
			object[] mParameterValues = new object[1];
			mParameterValues[0] = path;
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Enum, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(global::Evlarel.System.Commons.Services.Io.FileSystemError), false);
			mReturnValueTag.ElementTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Int32, global::Ade.CommonRemoting.AdeMarshalType.Value, null, false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Clear is call number 4; its message has the same shape as Create and Delete.
			return (global::Evlarel.System.Commons.Services.Io.FileSystemError)this.Invoke(callMessage, 4).ReturnValue;
		}

		public global::Evlarel.System.Commons.Services.Io.FileSystemError Move(string sourcePath, string destinationPath, bool clear)
		{
			// Three tags, in the order source, destination and clear: the two paths travel by
			// reference as strings and the flag by value as a Boolean.
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false), new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false), new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Boolean, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(bool), false) };
			object[] mParameterValues = new object[3];
			mParameterValues[0] = sourcePath;
			mParameterValues[1] = destinationPath;
			// The clear flag is boxed and sent as it is; this proxy gives it no meaning of its
			// own.
			mParameterValues[2] = clear;
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Enum, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(global::Evlarel.System.Commons.Services.Io.FileSystemError), false);
			mReturnValueTag.ElementTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Int32, global::Ade.CommonRemoting.AdeMarshalType.Value, null, false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Move is call number 5.
			return (global::Evlarel.System.Commons.Services.Io.FileSystemError)this.Invoke(callMessage, 5).ReturnValue;
		}

		public global::Evlarel.System.Commons.Services.Io.FileSystemError Copy(string sourcePath, string destinationPath, bool clear)
		{
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false), new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false), new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Boolean, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(bool), false) };
			object[] mParameterValues = new object[3];
			mParameterValues[0] = sourcePath;
			mParameterValues[1] = destinationPath;
			mParameterValues[2] = clear;
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Enum, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(global::Evlarel.System.Commons.Services.Io.FileSystemError), false);
			mReturnValueTag.ElementTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Int32, global::Ade.CommonRemoting.AdeMarshalType.Value, null, false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// Copy sends the same tags and argument order as Move, so number 6 is what separates
			// the two calls.
			return (global::Evlarel.System.Commons.Services.Io.FileSystemError)this.Invoke(callMessage, 6).ReturnValue;
		}

		public global::System.Collections.Generic.IEnumerator<global::Evlarel.System.Commons.Services.Io.FileSystemEntry> EnumerateFileSystemEntries(string path, string searchPattern, bool recursive)
		{
			// Every call throws NotSupportedException before any message is built, so nothing
			// reaches the remote service and the arguments are never read.
			throw new global::System.NotSupportedException("Generic enumerators are not supported.");
		}

		public global::System.Collections.Generic.IEnumerator<global::Evlarel.System.Commons.Services.Io.FileSystemTraitsEntry> EnumerateFileSystemTraitsEntries(string path, string searchPattern, global::Evlarel.System.Commons.Services.Io.Traits traits, bool recursive)
		{
			// Like the plain enumeration above, this always throws without building a message; the
			// traits value and the other arguments are ignored.
			throw new global::System.NotSupportedException("Generic enumerators are not supported.");
		}

	}
}
