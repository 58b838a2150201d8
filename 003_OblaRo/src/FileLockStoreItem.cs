/*
 * Pairs a file name with its lock and lock file. All three are set only in the constructor and
 * never change afterwards.
 */
using Common;

namespace OblaRo
{
    class FileLockStoreItem
    {
        public FileLockStoreItem(string fileName, FileLock fileLock, RfVirtualFile lockFile)
        {
            FileName = fileName;
            FileLock = fileLock;
            LockFile = lockFile;
        }

        public string FileName { get; }
        public FileLock FileLock { get; }
        public RfVirtualFile LockFile { get; }
    }
}
