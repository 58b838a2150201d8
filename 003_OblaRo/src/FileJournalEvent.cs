/*
 * Carries one client journal event: transmit identity and time, upload target, originating user
 * and device, share token, event type and the virtual file involved.
 */
using Common;

namespace OblaRo
{
    public class FileJournalEvent
    {
        public string TransmitId { get; set; }
        public string UploadUrl { get; set; }
        public string UserOrigin { get; set; }

        public Common.ClientJournalEventType ClientJournalEventType { get; set; }

        public long TransmitDate { get; set; }

        public RfVirtualFile RfVirtualFile { get; set; }

        public string ShareToken { get; set; }

        public string DeviceId { get; set; }
    }
}
