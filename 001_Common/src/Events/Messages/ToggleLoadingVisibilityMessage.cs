/*
 * Message carrying whether the loading indicator should be shown or hidden.
 */
namespace Common.Events.Messages
{
  public class ToggleLoadingVisibilityMessage
  {
    public ToggleLoadingVisibilityMessage(bool visible)
    {
      Visible = visible;
    }

    public bool Visible { get; set; }
  }
}
