/*
 * Event message holding a list of paths, stored as the same list passed in rather than a copy.
 */
using System.Collections.Generic;

namespace BRIVABEX.ClientPC.Events.Messages
{
    public class OpenExplorerMessage
    {
        public OpenExplorerMessage(List<string> paths)
        {
            Paths = paths;
        }

        public List<string> Paths { get; set; }
    }
}
