using ApiInterface;
using CefSharp;
using Common;
using Common.Skinning;
using DeviceId;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using IdentityModel.OidcClient.Results;
using Serilog;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using BRIVABEX.ClientPC.Models;

namespace BRIVABEX.ClientPC.Login
{
    public class IdentityAuthenticator
    {

        private readonly ClientGatewayApiClient _apiClient;
        private readonly ClientPcConfigurationManager _configManager;
        private readonly SkinningLabels _skinningLabels;
        private readonly AuthorityProvider _authorityProvider;
        private readonly ITokenHandler _tokenHandler;
        private readonly RefreshTokenLocalStorage _tokenStorage;

        public IdentityAuthenticator(ClientGatewayApiClient apiClient, ITokenHandler tokenHandler,
            ClientPcConfigurationManager configManager, RefreshTokenLocalStorage tokenStorage,
            SkinningLabels skinningLabels, AuthorityProvider authorityProvider)
        {
            _apiClient = apiClient;
            _tokenHandler = tokenHandler;
            _configManager = configManager;
            _tokenStorage = tokenStorage;
            _skinningLabels = skinningLabels;
            _authorityProvider = authorityProvider;
        }

        public string UserId { get; private set; }
        public string PrimaryDomain { get => _tokenHandler.PrimaryDomain; }
        public string RefreshToken { get => _tokenHandler.RefreshToken; }
        public string ReturnUrl { get => _oidcClient?.Options.RedirectUri; }

        private OidcClient _oidcClient;

        public async Task Logout()
        {
            // Without a client nothing is reset, so the stored refresh token and cookies stay in
            // place.
            if (_oidcClient == null) return;

            // Local state is cleared before the network call, so it is gone even if the logout
            // request throws.
            ResetRefreshToken();

            try
            {
                var logoutUrl = await _oidcClient.PrepareLogoutAsync(new LogoutRequest());
                _apiClient.PerformSimpleGet(logoutUrl);
            }
            catch (InvalidOperationException)
            {
                // Ignore error that may be thrown if there is no openid configuration endpoint
            }
        }

        /// <summary>
        /// Deleting all CEF cookies stops the embedded browser from sending the previous
        /// identity-provider session with the next login.
        /// </summary>
        private void ResetRefreshToken()
        {
            _tokenHandler.Reset();
            _tokenStorage.DeleteRefreshToken();
            Cef.GetGlobalCookieManager().DeleteCookies();
        }

        private void CreateOidcClient(IBrowser browser, string authority)
        {
            string redirectUri = "http://com.ixrevex.pcclient/signedin";
            // SystemBrowser receives the redirect on its own loopback listener, so the redirect
            // URI must be that listener's URL. ReturnUrl exposes whichever URI was chosen.
            if(browser is SystemBrowser systemBrowser)
            {
                redirectUri = systemBrowser.RedirectUrl;
            }
            
            Log.Information($"********** Oidc Authority: {authority}");
            var options = new OidcClientOptions
            {
                Authority = authority,
                ClientId = "<client-id>",
                ClientSecret = "<client-secret>",
                Scope = "openid profile domain_api offline_access",
                RedirectUri = redirectUri,
                ResponseMode = OidcClientOptions.AuthorizeResponseMode.Redirect,
                Flow = OidcClientOptions.AuthenticationFlow.AuthorizationCode,
                RefreshTokenInnerHttpHandler = new HttpClientHandler(),
                Browser = browser
            };

            _oidcClient = new OidcClient(options);
        }

        public async Task<AuthenticationResult> Authorize(string userName, string refreshToken)
        {
            // PrimaryDomain starts as the configured URL because the tenant check below compares
            // against it. On success it is replaced by the primary_domain claim.
            _tokenHandler.PrimaryDomain = _configManager.Configuration.PrimaryUrl;

            // This check applies only when global auth is not forced and a tenant is configured.
            // The tenant must then contain the configured URL as a substring, or the session is
            // logged out and the result is Failed.
            if (!_skinningLabels.ForceGlobalAuth && !string.IsNullOrEmpty(_skinningLabels.OAuthTenant) &&
                _skinningLabels.OAuthTenant.Contains(_tokenHandler.PrimaryDomain) == false)
            {
                await Logout();
                return AuthenticationResult.Failed;
            }

            // BuildAcrValues reads OAuthDeviceId, so it must be set before the login request.
            SetDeviceId();

            if (string.IsNullOrEmpty(refreshToken))
            {
                Log.Information("Authorizing without refresh token");

                var acrValues = BuildAcrValues();

                var extraParameters = new Dictionary<string, string> { { "acr_values", acrValues } };
                if (!string.IsNullOrEmpty(userName))
                    extraParameters.Add("login_hint", userName);

                Log.Information("Authorizing normally");
                LoginResult loginResult;
                try
                {
                    loginResult = await _oidcClient.LoginAsync(new LoginRequest
                    {
                        BrowserDisplayMode = DisplayMode.Visible,
                        FrontChannelExtraParameters = extraParameters,
                    });
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Exception when authorizing without preexisting refresh token");

                    // The WebException is looked for two levels down the inner-exception chain. A
                    // name-resolution failure there gives Undetermined, and any other web error
                    // there gives ShouldRetryWithSystemBrowser.
                    var innerException = ex.InnerException?.InnerException;
                    if (innerException is WebException inner_webEx)
                    {
                        Log.Error(inner_webEx, "Web exception when authorizing without preexisting refresh token");
                        if (inner_webEx.Status == WebExceptionStatus.NameResolutionFailure)
                        {
                            return AuthenticationResult.Undetermined;
                        }
                        else
                        {
                            return AuthenticationResult.ShouldRetryWithSystemBrowser;
                        }
                    }
                    else if (ex is WebException webEx)
                    {
                        // A WebException thrown directly with a 502 response gives Undetermined.
                        // Every other exception falls through to the system-browser retry.
                        if (webEx.Response is HttpWebResponse httpWebResponse && httpWebResponse.StatusCode == HttpStatusCode.BadGateway)
                        {
                            return AuthenticationResult.Undetermined;
                        }
                    }
                    return AuthenticationResult.ShouldRetryWithSystemBrowser;
                }

                Log.Information($"Login result is error: {loginResult.IsError}. And error is: {loginResult.Error}");

                // Only the error string "OFFLINE" maps to Undetermined; any other login error is
                // Failed.
                if (loginResult.IsError) return loginResult.Error == "OFFLINE" ? AuthenticationResult.Undetermined : AuthenticationResult.Failed;

                Log.Information("Authorization was successful");
                _tokenHandler.SetAccessToken(loginResult.AccessToken, loginResult.AccessTokenExpiration);
                _tokenHandler.RefreshToken = loginResult.RefreshToken;

                var (uid, domain, subdomains) = ParseClaims(loginResult.User.Claims);

                UserId = uid;
                _tokenHandler.PrimaryDomain = domain;
                _tokenHandler.SecondaryDomains = subdomains;
            }
            else
            {
                try
                {
                    RefreshTokenResult refreshResult;

                    Log.Information("Authorizing using refresh token");

                    // The predicate is true for a null result or any error other than
                    // invalid_grant, compared case-insensitively. invalid_grant is left to the
                    // check below, which logs out.
                    refreshResult = await RetryHelper.ExecuteAsync(
                        () => Task.Run(async () =>
                        { return await _oidcClient.RefreshTokenAsync(refreshToken); }),
                        ex =>
                        {
                            Log.Error(ex, $"{Assembly.GetExecutingAssembly().GetName().Version} IdentityAuthenticator - Authorize -- refresh case");
                        },
                        result => { return result is null || result.IsError && result.Error.ToLowerInvariant() != "invalid_grant"; },
                        null);

                    if (refreshResult.IsError && refreshResult.Error.ToLowerInvariant() == "invalid_grant")
                    {
                        Log.Information("Could not authorize with refresh token. Logging out");
                        Log.Information($"Refresh error: {refreshResult.Error}");

                        await Logout();

                        return AuthenticationResult.Failed;
                    }
                    else if (string.IsNullOrEmpty(refreshResult.AccessToken))
                    {
                        Log.Information("Some other error. Allowing access to application");
                        Log.Information($"Refresh error: {refreshResult.Error}");

                        return AuthenticationResult.Authenticated;
                    }
                    Log.Information("Refresh operation was successful");
                    _tokenHandler.SetAccessToken(refreshResult.AccessToken, refreshResult.AccessTokenExpiration);
                    _tokenHandler.RefreshToken = refreshResult.RefreshToken;

                    // A refresh result carries no user claims, so they are read from the access
                    // token. ReadJwtToken only parses the token and does not validate it.
                    var jwtSecurityTokenHandler = new JwtSecurityTokenHandler();
                    var tokenS = jwtSecurityTokenHandler.ReadJwtToken(refreshResult.AccessToken);
                    var (uid, domain, subdomains) = ParseClaims(tokenS.Claims);

                    UserId = uid;
                    _tokenHandler.PrimaryDomain = domain;
                    _tokenHandler.SecondaryDomains = subdomains;
                }

                catch (Exception ex)
                {
                    Log.Error(ex, "Exception when authorizing with preexisting refresh token");

                    var innerException = ex.InnerException?.InnerException;

                    // With no name resolution or a 502 response, the user keeps access on the
                    // tokens already held.
                    if (innerException is WebException iwebEx)
                    {
                        if (iwebEx.Status == WebExceptionStatus.NameResolutionFailure)
                        {
                            Log.Information("No connection. Allowing access to application");
                            return AuthenticationResult.Authenticated;
                        }
                    }

                    if (ex is WebException webEx)
                    {
                        if (webEx.Response is HttpWebResponse httpWebResponse && httpWebResponse.StatusCode == HttpStatusCode.BadGateway)
                        {
                            Log.Information("BadGateway. Allowing access to application");
                            return AuthenticationResult.Authenticated;
                        }
                    }
                }
            }

            Log.Information("Authenticated. Allowing access to application");

            return AuthenticationResult.Authenticated;
        }

        public async Task<AuthenticationResult> AuthenticateUsingEmbeddedBrowser(IBrowser browser, string userName,
            string authority, string refreshToken = null)
        {
            CreateOidcClient(browser, authority);
            return await Authorize(userName, refreshToken);
        }

        public async Task<AuthenticationResult> AuthenticateUsingSystemBrowser(string userName)
        {
            Log.Information("Authenticating using the system browser");

            // The device id is cleared so that SetDeviceId generates and saves a new one for this
            // login.
            ClearDeviceId();

            CreateOidcClient(new SystemBrowser(), _authorityProvider.GetSkinningAuthority());

            return await Authorize(userName, null);
        }

        /// <summary>
        /// Builds space-separated key:value pairs, for example "localAuth:True tenant:t1
        /// deviceId:d1 deviceName:PC1 deviceType:0 deviceOs:os". When ForceGlobalAuth is false,
        /// localAuth is True. Values are URL-encoded so any spaces inside them cannot split a pair.
        /// </summary>
        private string BuildAcrValues()
        {
            var localAuth = string.IsNullOrEmpty(_skinningLabels.OAuthTenant)
                ? "localAuth:False"
                : $"localAuth:{!_skinningLabels.ForceGlobalAuth} tenant:{_skinningLabels.OAuthTenant}";

            var acrValues = localAuth;

            acrValues += $" deviceId:{HttpUtility.UrlEncode(_configManager.Configuration.OAuthDeviceId)}";

            var deviceNameBuilder = new DeviceIdBuilder()
                    .AddMachineName();
            var deviceOsBuilder = new DeviceIdBuilder()
                    .AddOsVersion();

            // Each builder holds a single component. A missing value yields an empty text after
            // the colon.
            var deviceName = HttpUtility.UrlEncode(deviceNameBuilder.Components.Values.FirstOrDefault()?.GetValue());
            var deviceOs = HttpUtility.UrlEncode(deviceOsBuilder.Components.Values.FirstOrDefault()?.GetValue());

            acrValues += $" deviceName:{deviceName}";
            acrValues += $" deviceType:0";
            acrValues += $" deviceOs:{deviceOs}";

            return acrValues;
        }

        private void SetDeviceId()
        {
            // A device id is generated only once and saved to the config file, so later runs reuse
            // it.
            if (!string.IsNullOrEmpty(_configManager.Configuration.OAuthDeviceId)) return;
            var deviceId = DeviceIdHelper.GetDeviceId();
            _configManager.Configuration.OAuthDeviceId = deviceId;
            _configManager.SaveClientPcConfigFile();
        }

        private void ClearDeviceId()
        {
            _configManager.Configuration.OAuthDeviceId = string.Empty;
            _configManager.SaveClientPcConfigFile();
        }

        public async Task<UserInfo> GetUserProfile()
        {
            var userProfile = await _apiClient.GetUserProfileAsync(UserId, _tokenHandler.PrimaryDomain);
            if (userProfile != null && !string.IsNullOrEmpty(userProfile.Id))
            {
                userProfile.Company = userProfile.PrimaryCompany?.Name;
                var isInMultipleCompanies = await CalculateUserIsInMultipleCompanies();
                return new UserInfo(userProfile, isInMultipleCompanies);
            }

            return null;
        }

        private async Task<bool> CalculateUserIsInMultipleCompanies()
        {
            // Any secondary domain already means more than one company, and the API call is
            // skipped.
            if (_tokenHandler.SecondaryDomains?.Count > 0)
                return true;

            var companiesOnPrimaryDomain = await _apiClient.GetUserCompaniesAsync(UserId, _tokenHandler.PrimaryDomain);
            return companiesOnPrimaryDomain.Count > 1;
        }

        /// <summary>
        /// A missing sub or primary_domain claim yields null. Each "domains" claim adds one entry,
        /// and the list is empty when there are none.
        /// </summary>
        private (string uid, string primaryDomain, List<string> subDomains) ParseClaims(IEnumerable<Claim> claims)
        {
            var cList = claims.ToList();

            var uid = cList.FirstOrDefault(c => c.Type == "sub")?.Value;
            var primaryDomain = cList.FirstOrDefault(c => c.Type == "primary_domain")?.Value;

            var subDomains = cList.Where(c => c.Type == "domains")
                .Select(c => c.Value)
                .ToList();

            return (uid, primaryDomain, subDomains);
        }
    }
}
