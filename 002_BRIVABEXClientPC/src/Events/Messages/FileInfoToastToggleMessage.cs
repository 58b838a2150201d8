/*
 * When IsOn arrives false, ToastManager clears the toast container, and true does nothing there.
 */
namespace BRIVABEX.ClientPC.Events.Messages
{
  public class FileInfoToastToggleMessage
  {
    public bool IsOn { get; set; }
  }
}
