/*
 * One choice in the update postpone list; it turns an hour count into a localized label, and 0
 * means ask later instead of a delay.
 */
using Localization.Cultures;

namespace BRIVABEX.ClientPC.Models
{
    public class UpdatePostponeOption
    {
        public int Hours { get; set; }

        public string DisplayText
        {
            get
            {
                var displayText = Resources.AskLater;
                var hourPlural = Resources.l_Hour;
                var hoursPlural = Resources.l_Hours;

                var suffix = displayText;

                // 0 returns the ask-later text alone; 1 gives "1 " plus the singular hour label,
                // and 12 gives "12 " plus the plural.
                if (Hours == 0)
                {
                    return displayText;
                }

                if (Hours == 1)
                {
                    suffix = hourPlural;
                }

                if (Hours > 1)
                {
                    suffix = hoursPlural;
                }

                return string.Format("{0} {1}", Hours, suffix);
            }
        }

        public UpdatePostponeOption(int numberOfHours)
        {
            Hours = numberOfHours;
        }
    }
}
