/*
 * Immutable event message carrying the primary domain URL given at construction.
 */
namespace BRIVABEX.ClientPC.Events.Messages
{
    public class LoginMessage
    {
        public LoginMessage(string primaryDomainUrl)
        {
            PrimaryDomainUrl = primaryDomainUrl;
        }

        public string PrimaryDomainUrl { get; }
    }
}
