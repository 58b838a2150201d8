/*
 * Empty message: once ToastManager handles it, the toast queue loop may hide the container the
 * next time its wait ends empty.
 */
namespace BRIVABEX.ClientPC.Events.Messages
{
  public class CanCloseToastContainerMessage
  {
  }
}
