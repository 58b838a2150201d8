/*
 * Pairs a domain URL with its token; the two-argument constructor fills both properties at once.
 */
namespace ApiInterface.Dtos
{
    public class TokenDto
    {
        /// <summary>
        /// Leaves both properties null until they are set.
        /// </summary>
        public TokenDto()
        {
        }

        public TokenDto(string domainUrl, string token)
        {
            DomainUrl = domainUrl;
            DomainToken = token;
        }

        public string DomainUrl { get; set; }
        public string DomainToken { get; set; }
    }
}
