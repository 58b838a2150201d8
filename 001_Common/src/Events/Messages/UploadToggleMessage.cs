/*
 * Carries a share's upload on/off state, with both values fixed at construction.
 */
namespace Common.Events.Messages
{
    public class UploadToggleMessage
    {
        public string ShareId { get; }
        public bool Uploading { get; }

        public UploadToggleMessage(string shareId, bool uploading)
        {
            ShareId = shareId;
            Uploading = uploading;
        }
    }
}
