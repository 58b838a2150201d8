/*
 * Success checks for RestSharp replies: a response counts only when the transfer completed and the
 * status is 200 to 299, so a completed 404 fails.
 */
using RestSharp;
using System.Net;

namespace OblaRo
{
    public static class RestSharpExtensionMethods
    {
        public static bool IsSuccessful(this IRestResponse response)
        {
            return response.StatusCode.IsSuccessStatusCode() && response.ResponseStatus == ResponseStatus.Completed;
        }

        public static bool IsSuccessStatusCode(this HttpStatusCode responseCode)
        {
            var value = (int)responseCode;
            return value >= 200 && value <= 299;
        }
    }
}
