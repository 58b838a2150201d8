/*
 * Immutable event message with one read-only Show flag set at construction.
 */
namespace BRIVABEX.ClientPC.Events.Messages
{
    public class ToggleToastContainerMessage
    {
        public ToggleToastContainerMessage(bool show)
        {
            Show = show;
        }

        public bool Show { get; }
    }
}
