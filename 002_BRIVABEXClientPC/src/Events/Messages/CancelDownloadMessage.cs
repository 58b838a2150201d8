/*
 * Event message without fields; subscribers react to the type alone.
 */
namespace BRIVABEX.ClientPC.Events.Messages
{
    public class CancelDownloadMessage
    {
        public CancelDownloadMessage()
        {
        }
    }
}
