/*
 * Event message carrying a settable flag named Transferring, given at construction.
 */
namespace BRIVABEX.ClientPC.Events.Messages
{
    public class FileTransferMessage
    {
        public FileTransferMessage(bool transferring)
        {
            Transferring = transferring;
        }

        public bool Transferring { get; set; }
    }
}
