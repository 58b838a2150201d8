/*
 * Immutable event message carrying the chosen UpdatePostponeOption, which is fixed when the
 * message is constructed and cannot be changed afterwards.
 */
using BRIVABEX.ClientPC.Models;

namespace BRIVABEX.ClientPC.Events.Messages
{
    public class PostponeUpdateMessage
    {
        public UpdatePostponeOption PostponeOption { get; }

        public PostponeUpdateMessage(UpdatePostponeOption selectedPostponeOption)
        {
            PostponeOption = selectedPostponeOption;
        }
    }
}
