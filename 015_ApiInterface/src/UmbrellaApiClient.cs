/*
 * Makes unauthenticated lookups against a domain's gateway: whether a subdomain exists, and which
 * authority URL applies.
 */
using System;
using System.Net;
using ApiInterface.Dtos;

namespace ApiInterface
{
	/// <summary>
	/// Built through the parameterless base constructor, so it has no token handler, and its
	/// requests set NeedsAuthentication to false.
	/// </summary>
	public class UmbrellaApiClient : ApiClient
	{
		private const string DomainExistanceCheckPath = "api/subdomains";
		private const string AuthorityPath = "api/authority";

		/// <summary>
		/// Returns true only for a 200 reply from api/subdomains/{input}; any other status,
		/// including a transport failure, gives false.
		/// </summary>
		public bool CheckSubdomainExistance(String defaultDomain, string input)
		{
			var httpRequestInfo = new HttpRequestInfo()
			{
				BaseUrl = $"{ClientGatewayApiClient.ClientGateWayUrl}{defaultDomain}",
				Path = $"{DomainExistanceCheckPath}/{input}",
				NeedsAuthentication = false
			};

			var response = GetStatusCode(httpRequestInfo);
			return response == HttpStatusCode.OK;
		}

		public string GetAuthorityUrl(string defaultDomain)
		{
			var httpRequestInfo = new HttpRequestInfo()
			{
				BaseUrl = $"{ClientGatewayApiClient.ClientGateWayUrl}{defaultDomain}",
				Path = AuthorityPath,
				NeedsAuthentication = false
			};
			var authorityDto = GetDto<AuthorityDto>(httpRequestInfo);

			// An empty string stands for a failed call or a missing Authority value.
			return authorityDto?.Authority ?? string.Empty;
		}
	}
}
