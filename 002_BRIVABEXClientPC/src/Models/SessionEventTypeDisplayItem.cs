using Localization.Cultures;

namespace BRIVABEX.ClientPC.Models
{
    /// <summary>
    /// One entry of the session log's event type filter.
    /// </summary>
    public class SessionEventTypeDisplayItem
    {
        public EventTypeEnum EventType { get; set; }

        public string DisplayText
        {
            get
            {
                // Only three types have localized text.
                switch (EventType)
                {
                    case EventTypeEnum.Upload:
                        return Resources.l_upload;
                    case EventTypeEnum.Download:
                        return Resources.l_download;
                    case EventTypeEnum.IncompleOperation:
                        return Resources.PendingTransfer;
                    default:
                        // Any other type shows its enum member name, which is not localized.
                        return EventType.ToString();
                }
            }
        }
    }
}
