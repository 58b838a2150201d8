/*
 * WCF data contract for one offered action: its type, display name and icon path.
 */
using System.Runtime.Serialization;

namespace ClientPC.IPC
{
    [DataContract]
    struct Action
    {
        [DataMember]
        public ActionType Type;

        [DataMember]
        public string Name;

        [DataMember]
        public string IconPath;
    }
}
