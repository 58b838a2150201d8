using System;
using System.Security.Principal;

namespace ClientPC.IPC
{
    /// <summary>
    /// Builds the pipe address, which includes the current user's SID so each Windows user gets a
    /// separate endpoint.
    /// </summary>
    static class Utilities
    {
        public const string EndpointStatusService = "status";

        /// The value must not change for different versions.
        /// Or calls from and to old versions would fail.
        private static readonly Uri BaseUriValue = new Uri(
            $"net.pipe://localhost/rfclientv2/{WindowsIdentity.GetCurrent().User.Value}");

        public static Uri BaseUri
        {
            get
            {
                return BaseUriValue;
            }
        }

        public static string StatusServiceFullPath
        {
            get
            {
                // Produces the base pipe URI followed by "/status".
                return $"{BaseUriValue}/{EndpointStatusService}";
            }
        }
    }
}
