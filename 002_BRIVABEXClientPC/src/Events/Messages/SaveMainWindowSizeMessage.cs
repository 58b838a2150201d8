/*
 * Event message with no data; its type alone identifies the event.
 */
namespace BRIVABEX.ClientPC.Events.Messages
{
    public class SaveMainWindowSizeMessage
    {
        public SaveMainWindowSizeMessage()
        {
        }
    }
}
