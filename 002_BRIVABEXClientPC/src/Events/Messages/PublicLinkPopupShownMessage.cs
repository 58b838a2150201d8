/*
 * Immutable event message with one read-only Shown flag set at construction.
 */
namespace BRIVABEX.ClientPC.Events.Messages
{
    public class PublicLinkPopupShownMessage
    {
        public PublicLinkPopupShownMessage(bool shown)
        {
            Shown = shown;
        }

        public bool Shown { get; }
    }
}
