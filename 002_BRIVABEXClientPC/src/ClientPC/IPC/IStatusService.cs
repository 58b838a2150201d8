/*
 * WCF contract that looks up an item's type and actions by path, or runs one.
 */
using System.ServiceModel;

namespace ClientPC.IPC
{
    [ServiceContract]
    interface IStatusService
    {
        [OperationContract]
        ItemInfo QueryItemInfo(string itemPath);

        [OperationContract]
        void InvokeAction(ActionType action, string path, string itemInternalId);
    }
}
