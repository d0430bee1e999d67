// Stand-in for the controller firmware's directory service: the folders in the device's file
// folder (FileService.Root). A missing folder gives NotFound; a destination folder that exists
// gives AlreadyExists unless the call may clear it.
using System;
using System.Collections.Generic;
using System.IO;
using Evlarel.System.Commons.Services.Io;

namespace DeviceStub
{
    public class DirectoryService : IDirectoryService
    {
        public bool Exists(string path) { return Directory.Exists(FileService.Full(path)); }

        public FileSystemError Create(string path)
        {
            string full = FileService.Full(path);
            if (Directory.Exists(full)) return FileService.AlreadyExists;
            Directory.CreateDirectory(full);
            return FileSystemError.None;
        }

        private static FileSystemError Existing(string path, Action<string> action)
        {
            string full = FileService.Full(path);
            if (!Directory.Exists(full)) return FileService.NotFound;
            action(full);
            return FileSystemError.None;
        }

        public FileSystemError Delete(string path) { return Existing(path, full => Directory.Delete(full, true)); }

        public FileSystemError Clear(string path) { return Existing(path, Empty); }

        private static void Empty(string full)
        {
            foreach (string file in Directory.GetFiles(full)) File.Delete(file);
            foreach (string folder in Directory.GetDirectories(full)) Directory.Delete(folder, true);
        }

        private static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from)) CopyTree(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        /// <summary>Moves or copies a folder to a destination that does not exist or, when clear, is removed first.</summary>
        private static FileSystemError Transfer(string sourcePath, string destinationPath, bool clear, Action<string, string> transfer)
        {
            string from = FileService.Full(sourcePath), to = FileService.Full(destinationPath);
            if (!Directory.Exists(from)) return FileService.NotFound;
            if (Directory.Exists(to) && !clear) return FileService.AlreadyExists;
            if (Directory.Exists(to)) Directory.Delete(to, true);
            transfer(from, to);
            return FileSystemError.None;
        }

        public FileSystemError Move(string sourcePath, string destinationPath, bool clear) { return Transfer(sourcePath, destinationPath, clear, Directory.Move); }

        public FileSystemError Copy(string sourcePath, string destinationPath, bool clear) { return Transfer(sourcePath, destinationPath, clear, CopyTree); }

        /// <summary>
        /// This stub cannot list a folder: any call throws NotSupportedException, where the
        /// directory service enumerates the entries under path that match searchPattern.
        /// </summary>
        public IEnumerator<FileSystemEntry> EnumerateFileSystemEntries(string path, string searchPattern, bool recursive)
        {
            throw new NotSupportedException("Generic enumerators are not supported.");
        }

        /// <summary>
        /// As above, any call throws instead of enumerating the entries with their requested
        /// traits.
        /// </summary>
        public IEnumerator<FileSystemTraitsEntry> EnumerateFileSystemTraitsEntries(string path, string searchPattern, Traits traits, bool recursive)
        {
            throw new NotSupportedException("Generic enumerators are not supported.");
        }
    }
}
