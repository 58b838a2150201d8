/*
 * Actions an item can offer or a caller can invoke. WCF serializes enum members by name, so
 * renaming one breaks peers that still use the old name.
 */
using System.Runtime.Serialization;

namespace ClientPC.IPC
{
    [DataContract]
    enum ActionType
    {
        [EnumMember]
        None,

        [EnumMember]
        Download,

        [EnumMember]
        CreateLink,

        [EnumMember]
        CreateLinkAndSend,

        [EnumMember]
        Lock,

        [EnumMember]
        Unlock,

        [EnumMember]
        ToggleSynchronization,

        [EnumMember]
        Share,

        [EnumMember]
        CreateShare
    }
}
