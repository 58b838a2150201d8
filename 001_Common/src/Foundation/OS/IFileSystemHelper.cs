namespace Foundation.OS
{
    public interface IFileSystemHelper
    {
        bool DirectoryExists(string path);
        bool FileExists(string path);

        /// <summary>
        /// The file version from the file's version resource, or null when it has none.
        /// </summary>
        string GetFileVersion(string path);

        void DeleteFile(string path);
        void CopyFile(string sourcePath, string destinationPath);
    }
}
