/*
 * Empty message that is published to ask for the current user to be logged out.
 */
namespace Common.Events.Messages
{
  public class RequestLogoutMessage
  {
  }
}
