/*
 * Turns a cache retention length in days into a localized label, where AlwaysValue or more means
 * keep forever.
 */
using Localization.Cultures;

namespace BRIVABEX.ClientPC.Models
{
    public class CacheKeepPeriod
    {
        public const int AlwaysValue = 99999;

        public int NumberOfDays { get; set; }

        public string DisplayText
        {
            get
            {
                var displayText = Resources.l_always;

                // Example: 1 gives "1 " plus the singular day label, and 30 gives "30 " plus the
                // plural; 99999 or more gives only the always label.
                if (NumberOfDays < AlwaysValue)
                {
                    displayText = NumberOfDays == 1 ? Resources.l_day : Resources.l_days;

                    return string.Format("{0} {1}", NumberOfDays, displayText);
                }

                return displayText;
            }
        }
    }
}
