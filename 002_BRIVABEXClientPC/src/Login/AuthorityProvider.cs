using ApiInterface;
using Common;
using Common.Skinning;

namespace BRIVABEX.ClientPC.Login
{
    /// <summary>
    /// The OIDC authority: the one the skin's domain names, the one a user reached by typing their
    /// company's subdomain (kept in the configuration), or a new one for a typed subdomain.
    /// </summary>
    public class AuthorityProvider
    {
        private readonly ClientPcConfigurationManager _configurationManager;
        private readonly SkinningLabels _skinningLabels;
        private readonly UmbrellaApiClient _umbrellaApiClient;

        public AuthorityProvider(SkinningLabels skinningLabels, ClientPcConfigurationManager configurationManager, UmbrellaApiClient umbrellaApiClient)
        {
            _skinningLabels = skinningLabels;
            _configurationManager = configurationManager;
            _umbrellaApiClient = umbrellaApiClient;
        }

        public string GetSkinningAuthority() => _umbrellaApiClient.GetAuthorityUrl(_skinningLabels.PrimaryDomain);

        /// <summary>
        /// The skin's authority when none was kept.
        /// </summary>
        public string GetPersistedAuthority()
        {
            var authority = _configurationManager.Configuration.UmbrellaAuthority;
            return string.IsNullOrEmpty(authority) ? GetSkinningAuthority() : authority;
        }

        /// <summary>
        /// Empty when the subdomain is unknown.
        /// </summary>
        public string GetNewAuthority(string subdomain)
        {
            var domain = _skinningLabels.PrimaryDomain;
            return _umbrellaApiClient.CheckSubdomainExistance(domain, subdomain) ? _umbrellaApiClient.GetAuthorityUrl($"{subdomain}.{domain}") : string.Empty;
        }

        public void PersistAuthority(string authority)
        {
            _configurationManager.Configuration.UmbrellaAuthority = authority;
            _configurationManager.SaveClientPcConfigFile();
        }
    }
}
