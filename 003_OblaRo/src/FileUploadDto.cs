/*
 * Shapes of the file API's JSON replies: a generic envelope holding payload, message, code and
 * lock, and the upload payload with its resume position and expected length.
 */
using Common;

namespace OblaRo
{
    internal abstract class FileJsonResponse<T> where T : class, new()
    {
        public FileJsonResponse()
        {
            // Data starts as a new T, so callers can read it even when no payload was set.
            Data = new T();
        }

        public T Data { get; set; }

        public string Message { get; set; }

        public FileResponseCode? Code { get; set; }

        public FileLock FileLock { get; set; }
    }

    internal class InternalFileUploadDto
    {
        public ClientJournalEvent ClientJournalEvent { get; set; }

        public bool? PotentialConflict { get; set; }

        public long? CurrentPosition { get; set; }

        public long? ExpectedLength { get; set; }
    }

    internal class FileUploadDto : FileJsonResponse<InternalFileUploadDto>
    {
    }
}
