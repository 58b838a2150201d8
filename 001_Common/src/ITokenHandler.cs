using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// Holds the signed-in user's tokens and domains.
    /// </summary>
    public interface ITokenHandler
    {
        string PrimaryDomain { get; set; }
        List<string> SecondaryDomains { get; set; }
        string RefreshToken { get; set; }

        /// <summary>
        /// With forceRefresh the token is renewed first.
        /// </summary>
        string GetAccessToken(bool forceRefresh = false);

        void SetAccessToken(string accessToken, DateTime expiration);
        void Reset();
    }
}
