using System;
using System.Net;

namespace Common
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// True when the exception, or one it wraps, is a web error whose response is 401.
        /// </summary>
        public static bool IsUnauthorizedStatusCode(this Exception exception)
        {
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                if ((ex as WebException)?.Response is HttpWebResponse response && response.StatusCode == HttpStatusCode.Unauthorized)
                    return true;
            }

            return false;
        }
    }
}
