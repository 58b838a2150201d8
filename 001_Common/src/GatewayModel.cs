using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// A message on the gateway hub. Message holds the JSON of the type MessageType names.
    /// ReSendInterval is in minutes.
    /// </summary>
    public class Envelope
    {
        public MessageType MessageType { get; set; }
        public string Message { get; set; }
        public string RnaSender { get; set; }
        public int ReSendCount { get; set; }
        public int ReSendInterval { get; set; }
        public DateTime SendTime { get; set; }
        public DateTime ReSendTime { get; set; }
    }

    public enum MessageType
    {
        ClientInfo,
        ClientResponse,
        ClientJournal,
        CatchupDone,
        DomainMessage
    }

    /// <summary>
    /// What the client tells the hub about itself; the hub answers with it in a ClientResponse.
    /// </summary>
    public class ClientInfo
    {
        public string UserId { get; set; }
        public string ClientName { get; set; }
        public string ClientType { get; set; }
        public string ConnectionUrl { get; set; }
        public List<string> GroupList { get; set; }
        public List<string> ShareList { get; set; }
        public Dictionary<string, DomainFilecaches> DomainFilecaches { get; set; }
    }

    public class DomainFilecaches
    {
        public List<string> FilecacheList { get; set; }
    }

    /// <summary>
    /// The gateway's login answer; LoginToken is "TokenOK" on success.
    /// </summary>
    public class ClientLoginResponce
    {
        public string LoginToken { get; set; }
        public string Cookie { get; set; }
        public List<Group> Groups { get; set; }
        public List<ManagedShare> ManagedShares { get; set; }
        public List<SharingCompany> SharingCompanies { get; set; }
        public List<string> FilecacheUrls { get; set; }
    }

    /// <summary>
    /// The login answer as the OAuth profile call wraps it.
    /// </summary>
    public class WrappedClientLoginResponce
    {
        public ClientLoginResponce Data { get; set; }
    }

    public class Group
    {
        public string GroupId { get; set; }
    }

    public class SharingCompany
    {
        public string CompanyId { get; set; }
        public AssociationType AssociationType { get; set; }
    }

    public class UserDomain
    {
        public Domain Domain { get; set; }
        public string UserDomainToken { get; set; }
    }

    public class Domain
    {
        public string DomainId { get; set; }
        public string Url { get; set; }
    }

    public class User
    {
    }

    public enum DomainEventType
    {
        UserDeleted,
        ConfigurationChanged,
        UserTemporarilySuspended,
        UserReactivated,
        ConnectionDown,
        ConnectionUp,
        PermissionChange,
        AddedToVirtualTeam,
        RemovedFromVirtualTeam,
        UserPasswordUpdated,
        UserPasswordReset,
        UserUpdated,
        UserAdded
    }
}
