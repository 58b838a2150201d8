using System;
using System.Collections.Generic;
using Common;

namespace BRIVABEX.ClientPC.Login
{
    /// <summary>
    /// The signed-in user's tokens, set by the authenticators and read by the API clients and the
    /// core. It does not renew a token itself: the authenticators set a new one at each sign-in.
    /// </summary>
    public class AccessTokenHandler : ITokenHandler
    {
        private string _accessToken;

        public string PrimaryDomain { get; set; }
        public List<string> SecondaryDomains { get; set; } = new List<string>();
        public string RefreshToken { get; set; }

        public string GetAccessToken(bool forceRefresh = false) => _accessToken;

        public void SetAccessToken(string accessToken, DateTime expiration) => _accessToken = accessToken;

        public void Reset()
        {
            _accessToken = null;
            RefreshToken = null;
            PrimaryDomain = null;
            SecondaryDomains = new List<string>();
        }
    }
}
