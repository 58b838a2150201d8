/*
 * Maps web request failures to CBFSConnect custom exceptions. An HTTP 542 response becomes code
 * 21, and a protocol error with status 404 becomes code 2. Any other WebException returns without
 * throwing, so the caller must handle it.
 */
using callback.CBFSConnect;
using System.Net;

namespace OblaRo
{
    public static class ExceptionHandler
    {
        #region WebExceptionHandler

        /// <summary>
        /// Treats web execeptions
        /// </summary>
        public static void WebExceptionHandler(WebException e)
        {
            if (e.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == (HttpStatusCode)542)
            {
                throw new CBFSConnectCustomException(21);
            }

            if (e.Status == WebExceptionStatus.ProtocolError)
            {
                var response = e.Response as HttpWebResponse;
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new CBFSConnectCustomException(2);
                }
            }
        }
        #endregion
    }
}
