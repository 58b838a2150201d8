using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Common
{
    /// <summary>
    /// A share the user has, with its file tree (Fileshare) and local journal. Saved as JSON
    /// (Share.bin); the indexes, queues, the lock and the gateway are rebuilt at mount and are not
    /// saved.
    /// </summary>
    public class ManagedShare
    {
        public string ShareId { get; set; }
        public string ShareName { get; set; }
        public string AliasName { get; set; }
        public string SharePath { get; set; }
        public string InternalName { get; set; }
        public string ParentShareId { get; set; }
        public string DomainId { get; set; }
        public string GateWayUrl { get; set; }
        public string CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string TransmitId { get; set; }
        public ShareType ShareType { get; set; }
        public AssociationType AssociationType { get; set; }
        public SharingOrigin SharingOrigin { get; set; }
        public ManagedShareStatusCodes Status { get; set; }
        public ShareACL ShareAcl { get; set; }

        public VirtualFile Fileshare { get; set; }
        public List<LocalJournal> LocalClientJournals { get; set; } = new List<LocalJournal>();
        public List<string> ConflictInternalId { get; set; } = new List<string>();

        public int LastApplyedJournalTick { get; set; }
        public long LastUpdate { get; set; }
        public DateTime LastRecieve { get; set; }
        public DateTime TransmitTimeout { get; set; }
        public int TransmitCounter { get; set; }
        public long Downloadtotal { get; set; }
        public long Downloadsend { get; set; }
        public bool Online { get; set; }
        public bool ShareChanged { get; set; }
        public bool DoFullCathUp { get; set; }

        /// <summary>
        /// The alias when there is one, otherwise the share name.
        /// </summary>
        [JsonIgnore]
        public string AliasDisplay => string.IsNullOrEmpty(AliasName) ? ShareName : AliasName;

        [JsonIgnore]
        public Dictionary<string, VirtualFile> VFileIdIndex { get; set; } = new Dictionary<string, VirtualFile>();

        [JsonIgnore]
        public List<VirtualFile> DownloadList { get; set; } = new List<VirtualFile>();

        [JsonIgnore]
        public List<ClientJournalEvent> ClientJournalQueue { get; set; } = new List<ClientJournalEvent>();

        [JsonIgnore]
        public object LocalClientJournalSync { get; } = new object();

        /// <summary>
        /// The GatewayConnect.GatewayConnector that serves this share's domain.
        /// </summary>
        [JsonIgnore]
        public object GatewayConnector { get; set; }
    }

    public class ShareACL
    {
        public string ShareId { get; set; }
        public string AclToken { get; set; }
        public ACLType AclType { get; set; }
        public string ByUserId { get; set; }
        public ShareShareRights ShareShareRights { get; set; }
        public FileShareRights FileShareRights { get; set; }
    }

    /// <summary>
    /// A change made on this machine, waiting to be sent.
    /// </summary>
    public class LocalJournal
    {
        public VirtualFile vFile { get; set; }
        public ClientJournalEventType LocalJournalType { get; set; }
        public DateTime JournalCreate { get; set; }
        public string OldName { get; set; }
        public bool Transmitting { get; set; }
        public string UploadUrl { get; set; }
    }

    /// <summary>
    /// A change from the server's journal (gateway message or catch-up).
    /// </summary>
    public class ClientJournalEvent
    {
        public ClientJournalEventType ClientJournalEventType { get; set; }
        public RfVirtualFile RfVirtualFile { get; set; }
        public int ShareTick { get; set; }
        public string DeviceId { get; set; }
        public string TransmitId { get; set; }
    }

    public class FileLock
    {
        public bool IsLocked { get; set; }
        public string LockedBy { get; set; }
        public string DeviceId { get; set; }
    }
}
