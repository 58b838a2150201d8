/*
 * Published by ShareListItemManager; OnlyInfoChanged is true when sizes or info changed but the
 * set of shares did not.
 */
namespace BRIVABEX.ClientPC.Events.Messages
{
  public class SharesChangedMessage
  {
    public bool OnlyInfoChanged { get; set; }
  }
}
