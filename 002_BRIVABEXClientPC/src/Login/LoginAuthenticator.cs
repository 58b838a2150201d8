/*
 * Signs a user into the client gateway. The user ID selects a primary domain URL, and a device
 * with no ID yet is registered once. The credentials and device ID are then exchanged for one
 * token per domain. Login keeps those tokens in a TokenContainer and gives the token handler the
 * primary token and the other domain URLs. GetUserProfile and its helpers read that stored state,
 * so they need a successful Login first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ApiInterface;
using ApiInterface.Dtos;
using BRIVABEX.ClientPC.Models;
using Common;
using OblaRo.DeviceId;

namespace BRIVABEX.ClientPC.Login
{
    public class LoginAuthenticator
    {
        public LoginAuthenticator(ClientGatewayApiClient apiClient, ClientPcConfigurationManager configManager, IDeviceIdProvider deviceIdProvider, ITokenHandler tokenHandler)
        {
            _apiClient = apiClient;
            _tokenHandler = tokenHandler;
            _configManager = configManager;
            _deviceIdProvider = deviceIdProvider;
        }

        public string PrimaryDomainUrl { get; private set; }

        public async Task<AuthenticationResult> Login(string userId, string password)
        {
            PrimaryDomainUrl = _apiClient.GetPrimaryDomainUrl(userId);
            // GetPrimaryDomainUrl can return the strings "Undetermined" or "Invalid" instead of a
            // URL; the first gives Undetermined, the second Failed, and any other value is used as
            // the domain URL.
            if (PrimaryDomainUrl == "Undetermined")
                return AuthenticationResult.Undetermined;

            if (PrimaryDomainUrl == "Invalid")
                return AuthenticationResult.Failed;

            var credentials = new CredentialsDto {
                UserName = userId,
                Password = password
            };   

            // Runs before the token request is built because that request reads the device ID from
            // the provider; a failed registration ends the login as Failed.
            if(!EnsureDeviceAssociation(PrimaryDomainUrl, credentials))
                return AuthenticationResult.Failed;

            var tokenRequestDto = BuildTokenRequestDto(credentials);
            var tokenResult = await _apiClient.GetTokensAsync(PrimaryDomainUrl, tokenRequestDto);
            if (tokenResult == null)
                return AuthenticationResult.Failed;

            // Tokens for every domain the user belongs to are kept; the primary one is looked up
            // by URL, and without a token for PrimaryDomainUrl the login fails.
            _tokens = new TokenContainer(tokenResult.DomainTokens);
            _tokens.PrimaryDomainToken = _tokens[PrimaryDomainUrl];
            if (_tokens.PrimaryDomainToken == null)
                return AuthenticationResult.Failed;
            // The API clients and the core authenticate with the primary domain's token.
            _tokenHandler.PrimaryDomain = PrimaryDomainUrl;
            // Every other domain that came back with a token becomes secondary: tokens for A, B
            // and C with primary A give [B, C].
            _tokenHandler.SecondaryDomains = _tokens.Tokens.Select(t => t.DomainUrl).Where(d => d != PrimaryDomainUrl).ToList();
            _tokenHandler.SetAccessToken(_tokens.PrimaryDomainToken.DomainToken, DateTime.MaxValue);
            // The core's login check (GarleVo.CheckLogin) goes on only for a valid user.
            _configManager.Configuration.UserValid = "U100";
            _configManager.SaveClientPcConfigFile();
            return AuthenticationResult.Authenticated;
        }

        public async Task<UserInfo> GetUserProfile(string userId)
        {
            var dto = await _apiClient.GetUserProfileAsync(userId, _tokens.PrimaryDomainToken.DomainUrl);
            // Company is taken from the primary company's name, or left null when the profile has
            // no primary company.
            dto.Company = dto.PrimaryCompany?.Name;

            var isInMultipleCompanies = await CalculateUserIsInMultipleCompanies(userId);

            return new UserInfo(dto, isInMultipleCompanies);
        }

        private async Task<bool> CalculateUserIsInMultipleCompanies(string userId)
        {
            // More than one domain token already means more than one company, so no company lookup
            // is made; with a single token, two or more companies on the primary domain still give
            // true.
            if (_tokens.Tokens.Count > 1)
                return true;

            var companiesOnPrimaryDomain = await GetUserCompaniesOnPrimaryDomain(userId);
            return companiesOnPrimaryDomain.Count > 1;
        }

        private async Task<List<CompanyDto>> GetUserCompaniesOnPrimaryDomain(string userId)
        {
            return await _apiClient.GetUserCompaniesAsync(userId, _tokens.PrimaryDomainToken.DomainUrl);
        }

        private DomainTokenRequestDto BuildTokenRequestDto(CredentialsDto credentials)
        {
            return new DomainTokenRequestDto
            {
                UserName = credentials.UserName,
                Password = credentials.Password,
                DeviceId = _deviceIdProvider.GetDeviceId()
            };
        }

        private bool EnsureDeviceAssociation(string primaryDomainUrl, CredentialsDto credentials)
        {
            // A non-empty device ID means the device counts as registered, and nothing is sent to
            // the server.
            if (!string.IsNullOrEmpty(_deviceIdProvider.GetDeviceId())) return true;

            var deviceId = System.Guid.NewGuid().ToString();

            var deviceDto = new DeviceDto
            {
                UserName = credentials.UserName,
                Password = credentials.Password,
                DeviceName = System.Environment.MachineName,
                DeviceOs = System.Environment.OSVersion.VersionString
            };

            // The new GUID is stored and saved in the configuration only after the server accepts
            // the association, so a failed call leaves the configuration unchanged.
            if (!_apiClient.CreateDeviceAssociation(deviceId, primaryDomainUrl, deviceDto)) return false;

            _configManager.Configuration.DeviceId = deviceId;
            _configManager.SaveClientPcConfigFile();
            return true;
        }

        private readonly ClientGatewayApiClient _apiClient;
        private readonly ClientPcConfigurationManager _configManager;
        private readonly IDeviceIdProvider _deviceIdProvider;
        private readonly ITokenHandler _tokenHandler;
        /// <summary>
        /// Set by Login as soon as tokens arrive, even when the primary token then turns out to be
        /// missing.
        /// </summary>
        private TokenContainer _tokens;
    }

    /// <summary>
    /// Holds the domain tokens from one token response, with the primary token picked out and
    /// assigned by Login.
    /// </summary>
    public class TokenContainer
    {
        public TokenContainer()
        {
        }

        public TokenContainer(List<TokenDto> tokens)
        {
            Tokens = tokens;
        }

        public TokenDto this[string domainUrl]
        {
            // Returns the first token whose DomainUrl matches exactly, or null when none does.
            get { return Tokens.FirstOrDefault(t => t.DomainUrl == domainUrl); }
        }

        public TokenDto PrimaryDomainToken { get; set; }

        public List<TokenDto> Tokens { get; set; }
    }
}
