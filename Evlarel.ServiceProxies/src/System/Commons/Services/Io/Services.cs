/*
 * Declares directory, file and file system info services addressed by path strings. Calls that
 * change something return a FileSystemError, Exists returns a bare bool, and file contents travel
 * as a Stream with TraitItem arrays. The parameter order differs: IDirectoryService.Move and Copy
 * take the paths first and the clear flag last, while IFileService.Move and Copy take their two
 * flags first and the paths last.
 */
using System.Collections.Generic;
using System.IO;

namespace Evlarel.System.Commons.Services.Io
{
	public interface IDirectoryService
	{
		bool Exists(string path);
		FileSystemError Create(string path);
		FileSystemError Delete(string path);
		FileSystemError Clear(string path);
		FileSystemError Move(string sourcePath, string destinationPath, bool clear);
		FileSystemError Copy(string sourcePath, string destinationPath, bool clear);
		/// <summary>
		/// Both enumerations hand back an enumerator to step through, not an array.
		/// </summary>
		IEnumerator<FileSystemEntry> EnumerateFileSystemEntries(string path, string searchPattern, bool recursive);
		IEnumerator<FileSystemTraitsEntry> EnumerateFileSystemTraitsEntries(string path, string searchPattern, Traits traits, bool recursive);
	}

	public interface IFileService
	{
		bool Exists(string path);
		FileSystemError Write(string filePath, bool overwrite, TraitItem[] traitItems, Stream data);
		FileSystemError Read(Traits fileTraits, string filePath, out Stream data, out TraitItem[] traitItems);
		FileSystemError Delete(string filePath);
		FileSystemError Move(bool createDirectory, bool overwrite, string sourceFilePath, string destinationFilePath);
		FileSystemError Copy(bool createDirectory, bool overwrite, string sourceFilePath, string destinationFilePath);
	}

	public interface IFileSystemInfoService
	{
		Traits GetSupportedTraits();
		FileSystemError GetPermissions(string path, out Permissions permissions);
		FileSystemError AddPermissions(string path, Permissions permissions);
		FileSystemError RemovePermissions(string path, Permissions permissions);
		FileSystemError GetFileSystemTraitsEntry(Traits traits, string path, out FileSystemTraitsEntry fileSystemTraitsEntry);
		FileSystemError GetSpaceInfo(string path, out SpaceInfo spaceInfo);
		string[] GetRootDirectories();
	}

	public enum FileSystemError { None }

	/// <summary>
	/// Traits and Permissions name no values, so each is only a cast int.
	/// </summary>
	public enum Traits { }

	public enum Permissions { }

	/// <summary>
	/// Pairs a trait with an untyped value; FileSystemTraitsEntry carries both a Traits value and
	/// an array of these.
	/// </summary>
	public class TraitItem
	{
		public Traits Trait;
		public object Value;
	}

	public class FileSystemEntry
	{
		public string Path;
		public bool IsDirectory;
	}

	public class FileSystemTraitsEntry
	{
		public string Path;
		public bool IsDirectory;
		public Traits Traits;
		public TraitItem[] TraitItems;
	}

	public class SpaceInfo
	{
		public ulong TotalSize;
		public ulong FreeSpace;
		public ulong AvailableFreeSpace;
	}
}
