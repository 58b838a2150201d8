/*
 * WCF data contract returned for a queried item: its kind, internal id, root entry and action
 * list.
 */
using System.Runtime.Serialization;

namespace ClientPC.IPC
{
    [DataContract]
    struct ItemInfo
    {
        [DataMember]
        public ItemType Type;

        [DataMember]
        public string InternalId;

        [DataMember]
        public Action RootNode;

        [DataMember]
        public Action[] Actions;
    }
}
