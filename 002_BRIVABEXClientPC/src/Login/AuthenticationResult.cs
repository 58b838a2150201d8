/*
 * Login outcomes. LoginAuthenticator.Login returns Authenticated, Failed or Undetermined.
 */
namespace BRIVABEX.ClientPC.Login
{
    public enum AuthenticationResult
    {
        Authenticated,
        Failed,
        Undetermined,
        ShouldRetryWithSystemBrowser
    }
}
