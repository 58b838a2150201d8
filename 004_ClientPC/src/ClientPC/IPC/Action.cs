/*
 * Serializable payload for one menu action: its type, display label and icon file path.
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
