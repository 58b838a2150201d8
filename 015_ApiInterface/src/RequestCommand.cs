/*
 * Two plain data classes with settable string properties and empty parameterless constructors.
 * RequestCommand groups token, user, method, device and IP values.
 */
using System;

namespace ApiInterface
{
	public class RequestCommand
	{
		public String Token { get; set; }

		public string UserId { get; set; }

		public String Method { get; set; }

		public string DeviceId { get; set; }

		public String Ip { get; set; }

		public RequestCommand()
		{
		}
	}

	public class ShareAShareToken
	{
		public string A { get; set; }

		public string B { get; set; }

		public string C { get; set; }

		public string D { get; set; }

		public string F { get; set; }

        public ShareAShareToken()
        {
        }

    }
}
