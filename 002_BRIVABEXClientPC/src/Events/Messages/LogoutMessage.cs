/*
 * Empty event message; only its type carries meaning to subscribers.
 */
namespace BRIVABEX.ClientPC.Events.Messages
{
    public class LogoutMessage
    {
    }
}
