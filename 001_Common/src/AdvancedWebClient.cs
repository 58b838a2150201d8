using System;
using System.Net;

namespace Common
{
    /// <summary>
    /// A WebClient that keeps cookies between requests (r_container), has a timeout in seconds
    /// and can ask for compressed answers.
    /// </summary>
    public class AdvancedWebClient : WebClient
    {
        public CookieContainer r_container = new CookieContainer();

        /// <summary>
        /// Seconds; 0 keeps the framework's default.
        /// </summary>
        public int Timeout { get; set; }

        public bool Compress { get; set; }

        /// <summary>
        /// When above 0, asks for the bytes from this position on (a resumed download).
        /// </summary>
        public long RangeFrom { get; set; }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (Timeout > 0)
                request.Timeout = Timeout * 1000;

            if (request is HttpWebRequest httpRequest)
            {
                httpRequest.CookieContainer = r_container;
                if (Compress)
                    httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                if (RangeFrom > 0)
                    httpRequest.AddRange(RangeFrom);
            }

            return request;
        }
    }
}
