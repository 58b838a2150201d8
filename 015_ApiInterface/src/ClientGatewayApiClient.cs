/*
 * Builds HTTP requests for a global user-domain lookup and for a per-domain client gateway, and
 * sends them through the base ApiClient helpers. A caller first resolves the user's domain
 * fragment with GetPrimaryDomainUrl; every other method appends that fragment to the gateway base
 * URL. Both base URLs are read from AppSettings on each access, with built-in defaults. Failures
 * surface differently per call: device association turns any exception into false, token retrieval
 * returns null when no tokens came back, and the rest pass base-class results straight through.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Threading.Tasks;
using ApiInterface.Dtos;
using Common;
using Common.ShareDtos;
using RestSharp;
using CompanyDto = ApiInterface.Dtos.CompanyDto;
using UserDto = ApiInterface.Dtos.UserDto;

namespace ApiInterface
{
	public class ClientGatewayApiClient : ApiClient
	{
		/// <summary>
		/// Sentinel results of GetPrimaryDomainUrl: Invalid means the lookup gave no usable domain,
		/// Undetermined means the service could not be reached.
		/// </summary>
		public const string InvalidLoginDomainUrl = "Invalid";
		public const string UndeterminedDomainUrl = "Undetermined";
		private static string GlobalUrl => ConfigurationManager.AppSettings["GlobalUrl"] ?? "https://global.ixrevex.com/";
		private const string PrimaryDomainUrlPath = "getuserdomain.aspx";

		/// <summary>
		/// The default ends in a dot, so a domain fragment such as "eu1.example" is concatenated
		/// directly to form the host name.
		/// </summary>
		public static string ClientGateWayUrl => ConfigurationManager.AppSettings["ClientGatewayUrl"] ?? "https://clientgateway.";
		private const string DevicesPath = "api/devices/";
		private const string TokensPath = "api/domaintokens/";
		private const string UserProfilePath = "api/users/userprofile/";
		private const string UserCompanyPath = "api/users/companies";
		private const string ConnectionCheckPath = "api/skinning";
		private const string UserSharesPath = "api/users/shares";
        private const string PublicLinksPath = "api/publiclinks";
    
        public ClientGatewayApiClient(ITokenHandler tokenHandler) : base(tokenHandler)
		{
		}

		public String GetPrimaryDomainUrl(String userId)
		{
			string domainUrl = InvalidLoginDomainUrl;
			var requestInfo = new HttpRequestInfo()
			{
				BaseUrl = GlobalUrl,
				Path = PrimaryDomainUrlPath,
				UrlParams = new Dictionary<string, string>()
				{
					{"useremail", userId}
				}
			};

			try
			{
				var jsonResponse = GetString(requestInfo);

				if (jsonResponse.StartsWith(userId + ",", StringComparison.OrdinalIgnoreCase))
					domainUrl = jsonResponse.Substring(userId.Length + 1);
			}
			catch (WebException we)
			{
				// Connect, DNS, send and time-out failures count as undetermined; any other
				// WebException keeps the Invalid result.
				if (we.Status == WebExceptionStatus.ConnectFailure || we.Status == WebExceptionStatus.NameResolutionFailure
					|| we.Status == WebExceptionStatus.SendFailure || we.Status == WebExceptionStatus.Timeout)
					domainUrl = UndeterminedDomainUrl;
			}
			return domainUrl;
		}

		public bool CreateDeviceAssociation(string newDeviceId, string domainUrl, DeviceDto device)
		{
			try
			{
				var requestInfo = new HttpRequestInfo()
				{
					BaseUrl = $"{ClientGateWayUrl}{domainUrl}",
					Path = $"{DevicesPath}{newDeviceId}",
					HttpMethod = Method.PUT
				};

				// The device DTO is sent as the PUT body to the device-specific path.
				var response = GetStatusCode(requestInfo, device);
				// Only 201 Created counts as success, so 200 or 204 also yields false.
				return response == HttpStatusCode.Created;
			}
			catch
			{
				// Every failure, including network errors, is reported as false rather than
				// thrown.
				return false;
			}
		}

		public async Task<TokenResultDto> GetTokensAsync(string domainUrl, DomainTokenRequestDto requestDto)
		{
			var requestInfo = new HttpRequestInfo()
			{
				BaseUrl = $"{ClientGateWayUrl}{domainUrl}",
				Path = TokensPath,
				HttpMethod = Method.POST
			};

			var result = await GetDtoAsync<TokenResultDto>(requestInfo, requestDto);
			// A response without DomainTokens is treated the same as no response and returns null.
			return result?.DomainTokens != null ? result : null;
		}

		public async Task<UserDto> GetUserProfileAsync(string userName, string domainUrl)
		{
			var requestInfo = new HttpRequestInfo()
			{
				BaseUrl = $"{ClientGateWayUrl}{domainUrl}",
				Path = UserProfilePath,
				UrlParams = new Dictionary<string, string>()
				{
					{"userId", userName}
				}
			};

			return await GetDtoAsync<UserDto>(requestInfo);
		}

		public async Task<List<CompanyDto>> GetUserCompaniesAsync(string userName, string domainUrl)
		{
			var requestInfo = new HttpRequestInfo()
			{
				BaseUrl = $"{ClientGateWayUrl}{domainUrl}",
				Path = UserCompanyPath,
				UrlParams = new Dictionary<string, string>()
				{
					{"userId", userName}
				}
			};

			return await GetDtoAsync<List<CompanyDto>>(requestInfo);
		}

        public async Task<PublicLinkResultDto> CreatePublicLink(CreatePublicLinkDto createPublicLinkDto, string domainUrl)
        {
            var requestInfo = new HttpRequestInfo()
            {
                BaseUrl = $"{ClientGateWayUrl}{domainUrl}",
                Path = PublicLinksPath,
                HttpMethod = Method.POST
            };

            // The DTO is posted as the request body and the result is returned unchanged, null
            // included.
            return await GetDtoAsync<PublicLinkResultDto>(requestInfo, createPublicLinkDto);
        }

        public bool IsConnectedToNetwork(string domainUrl)
        {
            var requestInfo = new HttpRequestInfo()
            {
                BaseUrl = $"{ClientGateWayUrl}{domainUrl}",
                Path = ConnectionCheckPath,
            };

            var responseStatus = GetResponseStatus(requestInfo);
            // Completed means RestSharp got any HTTP response, so error status codes still count
            // as connected; only transport failures return false.
            return ResponseStatus.Completed == responseStatus;
        }
        
		public List<ShareDto> GetShares(string userId, string domainUrl)
		{
			var requestInfo = new HttpRequestInfo()
			{
				BaseUrl = $"{ClientGateWayUrl}{domainUrl}",
				Path = UserSharesPath,
				UrlParams = new Dictionary<string, string>()
				{
					{"userId", userId },
					{"includeAssociations", true.ToString() }
				}
			};

			// Synchronous, unlike the other gateway reads.
			return GetDto<List<ShareDto>>(requestInfo);
		}
	}
}
