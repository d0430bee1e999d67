// Stand-in for the controller firmware's file system information service: for the files and
// folders in the device's file folder (FileService.Root) their traits (size, last write time and
// Unix mode bits), their permissions (the Unix mode bits), the space of the drive they are on and
// the top folders. A missing path gives NotFound.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evlarel.System.Commons.Services.Io;

namespace DeviceStub
{
    public class FileSystemInfoService : IFileSystemInfoService
    {
        public const Traits Size = (Traits)1, LastWriteTime = (Traits)2, Mode = (Traits)4, Supported = Size | LastWriteTime | Mode;

        /// <summary>The file or folder at a full path, null when there is none.</summary>
        private static FileSystemInfo Info(string full)
        {
            FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
            return info.Exists ? info : null;
        }

        internal static TraitItem[] Items(string full, Traits traits)
        {
            FileSystemInfo info = Info(full);
            List<TraitItem> items = new List<TraitItem>();
            if ((traits & Size) != 0 && info is FileInfo file) items.Add(new TraitItem { Trait = Size, Value = file.Length });
            if ((traits & LastWriteTime) != 0) items.Add(new TraitItem { Trait = LastWriteTime, Value = info.LastWriteTimeUtc });
            if ((traits & Mode) != 0) items.Add(new TraitItem { Trait = Mode, Value = (int)info.UnixFileMode });
            return items.ToArray();
        }

        /// <summary>Gives a file the last write time and mode among the items.</summary>
        internal static void Apply(string full, TraitItem[] items)
        {
            foreach (TraitItem item in items ?? new TraitItem[0])
            {
                if (item.Trait == LastWriteTime) File.SetLastWriteTimeUtc(full, (DateTime)item.Value);
                if (item.Trait == Mode) File.SetUnixFileMode(full, (UnixFileMode)Convert.ToInt32(item.Value));
            }
        }

        public Traits GetSupportedTraits() { return Supported; }

        public FileSystemError GetPermissions(string path, out Permissions permissions)
        {
            FileSystemInfo info = Info(FileService.Full(path));
            permissions = info == null ? 0 : (Permissions)(int)info.UnixFileMode;
            return info == null ? FileService.NotFound : FileSystemError.None;
        }

        private static FileSystemError SetMode(string path, Func<UnixFileMode, UnixFileMode> change)
        {
            FileSystemInfo info = Info(FileService.Full(path));
            if (info == null) return FileService.NotFound;
            info.UnixFileMode = change(info.UnixFileMode);
            return FileSystemError.None;
        }

        public FileSystemError AddPermissions(string path, Permissions permissions) { return SetMode(path, m => m | (UnixFileMode)permissions); }

        public FileSystemError RemovePermissions(string path, Permissions permissions) { return SetMode(path, m => m & ~(UnixFileMode)permissions); }

        public FileSystemError GetFileSystemTraitsEntry(Traits traits, string path, out FileSystemTraitsEntry fileSystemTraitsEntry)
        {
            string full = FileService.Full(path);
            FileSystemInfo info = Info(full);
            fileSystemTraitsEntry = info == null ? null : new FileSystemTraitsEntry { Path = path, IsDirectory = info is DirectoryInfo, Traits = traits & Supported, TraitItems = Items(full, traits) };
            return info == null ? FileService.NotFound : FileSystemError.None;
        }

        public FileSystemError GetSpaceInfo(string path, out SpaceInfo spaceInfo)
        {
            FileSystemInfo info = Info(FileService.Full(path));
            DriveInfo drive = info == null ? null : new DriveInfo(info.FullName);
            spaceInfo = drive == null ? null : new SpaceInfo { TotalSize = (ulong)drive.TotalSize, FreeSpace = (ulong)drive.TotalFreeSpace, AvailableFreeSpace = (ulong)drive.AvailableFreeSpace };
            return info == null ? FileService.NotFound : FileSystemError.None;
        }

        public string[] GetRootDirectories() { return Directory.GetDirectories(FileService.Root).Select(d => "/" + Path.GetFileName(d)).ToArray(); }
    }
}
