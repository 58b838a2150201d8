/*
 * Wraps RestSharp calls for the derived gateway clients. Every call builds a fresh RestClient
 * through CreateClient, which applies the system proxy and, when
 * HttpRequestInfo.NeedsAuthentication is set, a JWT authenticator from the ITokenHandler.
 * BuildRestRequest turns an HttpRequestInfo into a RestRequest with query parameters, headers and
 * an optional JSON body. The Execute, GetDto and GetString paths hand RetryHelper the call,
 * GetNewAccessToken as the exception handler and a predicate matching 401 responses.
 * GetNewAccessToken puts an authenticator built from a forced token request on that same client.
 * The DTO methods unwrap the BaseApiResponse envelope and return null when the call throws, while
 * GetStatusCode and GetResponseStatus make one plain call.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using ApiInterface.Dtos;
using Common;
using RestSharp;
using RestSharp.Authenticators;
using ShareAToken = ApiInterface.ShareAShareToken;

namespace ApiInterface
{
	public class ApiClient
	{
		private readonly ITokenHandler _tokenHandler;

		protected ApiClient(ITokenHandler tokenHandler)
		{
			_tokenHandler = tokenHandler;
		}

		/// <summary>
		/// With this constructor _tokenHandler stays null, so a derived class built this way must
		/// send only requests with NeedsAuthentication false.
		/// </summary>
		protected ApiClient()
		{
		}

		/// <summary>
		/// Sends a GET to the complete URL with no authenticator and no proxy set. It discards the
		/// response and swallows any exception, so callers get no signal of success.
		/// </summary>
		public void PerformSimpleGet(String url)
		{
			var client = new RestClient(url);
			var request = new RestRequest(Method.GET);
			try
			{
				RetryHelper.Execute(() => client.Execute(request));
			}
			catch
			{
			}
		}

		/// <summary>
		/// Uses the caller's RestRequest as given and adds body as JSON when present; baseUrl
		/// becomes the client base, so the resource must already be on the request. Returns null if
		/// the call throws.
		/// </summary>
		public IRestResponse<T> Execute<T>(String baseUrl, RestRequest request, Object body = null)
		{
			var httpRequestInfo = new HttpRequestInfo(baseUrl, true);
			RestClient client = CreateClient(httpRequestInfo);

			if (body != null) request.AddJsonBody(body);

			try
			{
				var response = RetryHelper.Execute(() => client.Execute<T>(request), exception => GetNewAccessToken(client), restResponse => restResponse.StatusCode == HttpStatusCode.Unauthorized);
				return response;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Same flow as the overload above, but it builds a bare RestRequest for the method, so url
		/// must be the complete endpoint.
		/// </summary>
		public IRestResponse<T> Execute<T>(String url, Method method, object body = null)
		{
			var httpRequestInfo = new HttpRequestInfo(url, true);
			RestClient client = CreateClient(httpRequestInfo);

			var request = new RestRequest(method);

			if (body != null) request.AddJsonBody(body);

			try
			{
				var response = RetryHelper.Execute(() => client.Execute<T>(request), exception => GetNewAccessToken(client), restResponse => restResponse.StatusCode == HttpStatusCode.Unauthorized);
				return response;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Expects the server to wrap the payload as BaseApiResponse&lt;T&gt; and returns its inner
		/// Data; yields null when the call throws or no envelope was deserialized.
		/// </summary>
		protected T GetDto<T>(HttpRequestInfo requestInfo, object dto = null) where T : class, new()
		{
			var client = CreateClient(requestInfo);
			var request = BuildRestRequest(requestInfo, dto);

			try
			{
				var response = RetryHelper.Execute(() => client.Execute<BaseApiResponse<T>>(request),
					exception => GetNewAccessToken(client),
					restResponse => restResponse.StatusCode == HttpStatusCode.Unauthorized);
				return response.Data?.Data;
			}
			catch
			{
				return default(T);
			}
		}

		/// <summary>
		/// Async counterpart of GetDto, with the same envelope unwrapping and the same null result
		/// on failure.
		/// </summary>
		protected async Task<T> GetDtoAsync<T>(HttpRequestInfo requestInfo, object dto = null) where T : class, new()
		{
			var client = CreateClient(requestInfo);
			var request = BuildRestRequest(requestInfo, dto);

			try
			{
				var response = await RetryHelper.ExecuteAsync(async () => await client.ExecuteAsync<BaseApiResponse<T>>(request),
					exception => GetNewAccessToken(client),
					restResponse => restResponse.StatusCode == HttpStatusCode.Unauthorized);
				return response.Data?.Data;
			}
			catch
			{
				return default(T);
			}
		}

		/// <summary>
		/// A new client per call means an authenticator set here or by GetNewAccessToken lasts only
		/// for that one request.
		/// </summary>
		private RestClient CreateClient(HttpRequestInfo request)
		{
			string baseUrl = request.BaseUrl;
			var client = new RestClient(baseUrl);
			client.Proxy = WebRequest.GetSystemWebProxy();

			if (!request.NeedsAuthentication) return client;

			// Uses GetAccessToken(false), as opposed to the true passed in GetNewAccessToken; if
			// it throws, the client is returned without an authenticator and the request goes out
			// unauthenticated.
			try
			{
				client.Authenticator = new JwtAuthenticator(_tokenHandler.GetAccessToken(false));
			}
			catch
			{

			}

			return client;
		}

		private void GetNewAccessToken(RestClient client)
		{
			client.Authenticator = new JwtAuthenticator(_tokenHandler.GetAccessToken(true));
		}

		/// <summary>
		/// Path and HttpMethod form the request, and each UrlParams entry becomes a query pair,
		/// e.g. {"userId","u1"} gives ?userId=u1. Null dictionaries are skipped.
		/// </summary>
		private RestRequest BuildRestRequest(HttpRequestInfo requestInfo, object dto)
		{
			var restRequest = new RestRequest(requestInfo.Path, requestInfo.HttpMethod);

			if (requestInfo.UrlParams != null)
			{
				foreach (var kvp in requestInfo.UrlParams)
					restRequest.AddParameter(kvp.Key, kvp.Value, ParameterType.QueryString);
			}

			if (requestInfo.Headers != null)
			{
				foreach (var kvp in requestInfo.Headers)
					restRequest.AddHeader(kvp.Key, kvp.Value);
			}

			if (dto != null) restRequest.AddJsonBody(dto);
			return restRequest;
		}

		/// <summary>
		/// Besides the 401 predicate, an extra exception predicate goes to RetryHelper. A
		/// WebException recorded in the response is rethrown so callers such as GetPrimaryDomainUrl
		/// can read its Status. Otherwise the raw body text is returned, and other exceptions
		/// propagate.
		/// </summary>
		protected string GetString(HttpRequestInfo requestInfo, object dto = null)
		{
			var client = CreateClient(requestInfo);
			var request = BuildRestRequest(requestInfo, dto);

			var response = RetryHelper.Execute(() => client.Get(request),
				onException => GetNewAccessToken(client),
				restResponse => restResponse.StatusCode == HttpStatusCode.Unauthorized, ex => ex.IsUnauthorizedStatusCode());

			if (response.ErrorException is WebException) throw response.ErrorException;
			return response.Content;
		}

		/// <summary>
		/// Makes a single attempt with no token refresh and no catch; RestSharp reports a transport
		/// failure as status code 0 rather than throwing.
		/// </summary>
		protected HttpStatusCode GetStatusCode(HttpRequestInfo requestInfo, object dto = null)
		{
			var client = CreateClient(requestInfo);
			var request = BuildRestRequest(requestInfo, dto);

			var response = client.Execute(request);

			return response.StatusCode;
		}

		/// <summary>
		/// ResponseStatus tells whether any HTTP response arrived, independent of its status code.
		/// </summary>
		protected ResponseStatus GetResponseStatus(HttpRequestInfo requestInfo)
		{
			var client = CreateClient(requestInfo);
			var request = BuildRestRequest(requestInfo, null);

			var response = client.Execute(request);

			return response.ResponseStatus;
		}
	}
}
