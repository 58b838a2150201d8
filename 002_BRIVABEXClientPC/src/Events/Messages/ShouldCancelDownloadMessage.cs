/*
 * Event message without fields; subscribers react to the type alone.
 */
namespace BRIVABEX.ClientPC.Events.Messages
{
    public class ShouldCancelDownloadMessage
    {
        public ShouldCancelDownloadMessage()
        {
        }
    }
}
