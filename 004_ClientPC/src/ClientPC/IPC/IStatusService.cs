/*
 * Defines a WCF contract for asking about an item at a path and requesting an action on it, plus
 * the serializable types it exchanges. ItemInfo carries an InternalId of the kind InvokeAction
 * takes as its third argument.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace ClientPC.IPC
{
    [ServiceContract]
    internal interface IStatusService
    {
        [OperationContract]
        ItemInfo QueryItemInfo(string itemPath);

        /// <summary>
        /// Returns nothing, so the caller gets no result from the action itself.
        /// </summary>
        [OperationContract]
        void InvokeAction(ActionType action, string path, string itemInternalId);
    }

    [DataContract]
    internal struct ItemInfo
    {
        [DataMember]
        public ItemType Type;

        [DataMember]
        public String InternalId;

        [DataMember]
        public Action RootNode;

        [DataMember]
        public Action[] Actions;
    }

    /// <summary>Enum of available item types</summary>
    [DataContract]
    internal enum ItemType
    {
        /// <summary>
        /// None is the zero value, so a default ItemInfo struct reports this type.
        /// </summary>
        [EnumMember]
        None = 0,
        [EnumMember]
        Share = 1,
        [EnumMember]
        Directory = 2,
        [EnumMember]
        File = 3
    }

    /// <summary>Enum of available actions</summary>
    [DataContract]
    internal enum ActionType
    {
        /// <summary>
        /// Members have no explicit values, so they number from 0 in declaration order.
        /// </summary>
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
