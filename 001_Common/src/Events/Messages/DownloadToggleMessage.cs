/*
 * Carries a share's download on/off state as a mutable message.
 */
namespace Common.Events.Messages
{
    public class DownloadToggleMessage
    {
        public bool Downloading { get; set; }
        public string ShareId { get; set; }
    }
}
