/*
 * Describes one request for ApiClient: base URL, path, method, optional query parameters and
 * headers, and whether a token is attached.
 */
using System.Collections.Generic;
using RestSharp;

namespace ApiInterface
{
	public class HttpRequestInfo
	{
		/// <summary>
		/// Defaults to an authenticated GET, so object initializers set only what differs, as
		/// UmbrellaApiClient does with NeedsAuthentication.
		/// </summary>
		public RestSharp.Method HttpMethod { get; set; } = Method.GET;
		public bool NeedsAuthentication { get; set; } = true;

		public HttpRequestInfo(string baseUrl, bool needsAuthentication)
		{
			BaseUrl = baseUrl;
			NeedsAuthentication = needsAuthentication;
		}

		public HttpRequestInfo()
		{

		}
		public string BaseUrl { get; set; }
		public string Path { get; set; }
		public Dictionary<string, string> UrlParams { get; set; }
		public Dictionary<string, string> Headers { get; set; }

	}
}
