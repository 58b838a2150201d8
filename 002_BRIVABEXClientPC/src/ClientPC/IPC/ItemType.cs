/*
 * WCF-serialized item kinds. None is zero, so it is the value of an unset field.
 */
using System.Runtime.Serialization;

namespace ClientPC.IPC
{
    [DataContract]
    enum ItemType
    {
        [EnumMember]
        None,

        [EnumMember]
        Share,

        [EnumMember]
        Directory,

        [EnumMember]
        File
    }
}
