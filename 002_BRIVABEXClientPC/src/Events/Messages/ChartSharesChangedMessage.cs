/*
 * Data-free event message; receiving its type is the whole signal.
 */
namespace BRIVABEX.ClientPC.Events.Messages
{
    public class ChartSharesChangedMessage
    {
        public ChartSharesChangedMessage()
        {

        }
    }
}
