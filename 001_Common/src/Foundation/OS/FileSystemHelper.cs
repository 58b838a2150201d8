using System.Diagnostics;
using System.IO;

namespace Foundation.OS
{
    internal class FileSystemHelper : IFileSystemHelper
    {
        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public string GetFileVersion(string path)
        {
            // GetVersionInfo throws for a missing file; FileVersion is null when the file has no
            // version resource.
            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }

        public void DeleteFile(string path)
        {
            // No error if the file is absent.
            File.Delete(path);
        }

        /// <summary>
        /// Overwrites the destination.
        /// </summary>
        public void CopyFile(string sourcePath, string destinationPath)
        {
            File.Copy(sourcePath, destinationPath, true);
        }
    }
}
