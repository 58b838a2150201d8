/*
 * Immutable event message carrying one error text, fixed at construction.
 */
namespace BRIVABEX.ClientPC.Events.Messages
{
    public class ErrorMessage
    {
        public ErrorMessage(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
