// Stand-in for the controller firmware's file service: the device's files live in its file folder
// (environment variable DEVICE_FILE_ROOT, else "files" beside the program); a device path such as
// "/logs/a.txt" names a file under that folder. A missing file or folder gives NotFound, a
// destination that may not be overwritten AlreadyExists.
using System;
using System.IO;
using Evlarel.System.Commons.Services.Io;

namespace DeviceStub
{
    public class FileService : IFileService
    {
        public const FileSystemError NotFound = (FileSystemError)1, AlreadyExists = (FileSystemError)2;

        /// <summary>The device's file folder, made when first used.</summary>
        public static string Root
        {
            get { return Directory.CreateDirectory(Environment.GetEnvironmentVariable("DEVICE_FILE_ROOT") ?? Path.Combine(AppContext.BaseDirectory, "files")).FullName; }
        }

        /// <summary>The place of a device path in the file folder.</summary>
        public static string Full(string path) { return Path.Combine(Root, (path ?? "").TrimStart('/', '\\')); }

        public bool Exists(string path) { return File.Exists(Full(path)); }

        public FileSystemError Write(string filePath, bool overwrite, TraitItem[] traitItems, Stream data)
        {
            string full = Full(filePath);
            if (!Directory.Exists(Path.GetDirectoryName(full))) return NotFound;
            if (File.Exists(full) && !overwrite) return AlreadyExists;
            using (FileStream file = File.Create(full)) data?.CopyTo(file);
            FileSystemInfoService.Apply(full, traitItems);
            return FileSystemError.None;
        }

        public FileSystemError Read(Traits fileTraits, string filePath, out Stream data, out TraitItem[] traitItems)
        {
            string full = Full(filePath);
            data = null;
            traitItems = null;
            if (!File.Exists(full)) return NotFound;
            data = new MemoryStream(File.ReadAllBytes(full));
            traitItems = FileSystemInfoService.Items(full, fileTraits);
            return FileSystemError.None;
        }

        public FileSystemError Delete(string filePath)
        {
            string full = Full(filePath);
            if (!File.Exists(full)) return NotFound;
            File.Delete(full);
            return FileSystemError.None;
        }

        private static FileSystemError Transfer(bool createDirectory, bool overwrite, string sourceFilePath, string destinationFilePath, Action<string, string, bool> transfer)
        {
            string from = Full(sourceFilePath), to = Full(destinationFilePath);
            if (!File.Exists(from)) return NotFound;
            if (createDirectory) Directory.CreateDirectory(Path.GetDirectoryName(to));
            if (!Directory.Exists(Path.GetDirectoryName(to))) return NotFound;
            if (File.Exists(to) && !overwrite) return AlreadyExists;
            transfer(from, to, overwrite);
            return FileSystemError.None;
        }

        public FileSystemError Move(bool createDirectory, bool overwrite, string sourceFilePath, string destinationFilePath)
        {
            return Transfer(createDirectory, overwrite, sourceFilePath, destinationFilePath, File.Move);
        }

        public FileSystemError Copy(bool createDirectory, bool overwrite, string sourceFilePath, string destinationFilePath)
        {
            return Transfer(createDirectory, overwrite, sourceFilePath, destinationFilePath, File.Copy);
        }
    }
}
