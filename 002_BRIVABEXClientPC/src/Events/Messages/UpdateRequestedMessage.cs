/*
 * Event message with no payload, distinguished only by its type.
 */
namespace BRIVABEX.ClientPC.Events.Messages
{
    public class UpdateRequestedMessage
    {
        public UpdateRequestedMessage()
        {

        }
    }
}
