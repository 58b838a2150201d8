using OblaRo;

namespace BRIVABEX.ClientPC.Events.Messages
{
    /// <summary>
    /// The core's ShareEventMessage resolved to the share that holds the path.
    /// </summary>
    public class ShareEventUiMessage
    {
        public ShareEventUiMessage(string shareId, string path, ManagedShareEventType type)
        {
            ShareId = shareId;
            Path = path;
            Type = type;
        }

        public string ShareId { get; }
        public string Path { get; }
        public ManagedShareEventType Type { get; }
    }
}
