/*
 * Fetches the company settings of one user from a domain's gateway, building the base URL the same
 * way ClientGatewayApiClient does.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common;
using RestSharp;
using CompanyDto = ApiInterface.Dtos.CompanyDto;

namespace ApiInterface
{
	public class UserGatewayApiClient : ApiClient
	{
		private const string CompanySettingsPath = "api/users/{0}/companies";

		public UserGatewayApiClient(ITokenHandler tokenHandler) : base(tokenHandler)
		{
		}

		/// <summary>
		/// userId goes into the path, so "u1" gives api/users/u1/companies. The empty UrlParams
		/// adds no query string, and the result is null when the call fails or no envelope comes
		/// back.
		/// </summary>
		public async Task<List<CompanyDto>> GetCompanySettings(string domainUrl, string userId)
		{
			var requestInfo = new HttpRequestInfo()
			{
				BaseUrl = $"{ClientGatewayApiClient.ClientGateWayUrl}{domainUrl}",
				Path = String.Format(CompanySettingsPath, userId),
				HttpMethod = Method.GET,
				UrlParams = new Dictionary<string, string>()
			};

			return await GetDtoAsync<List<CompanyDto>>(requestInfo);
		}
	}
}
