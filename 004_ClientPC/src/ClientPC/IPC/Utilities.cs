/*
 * Builds the named-pipe address of the status service once, scoped per Windows user by appending
 * the current user's SID, so each user's processes share one address that differs from other
 * users'.
 */
using System;
using System.Security.Principal;

namespace ClientPC.IPC
{
    static class Utilities
    {
        public const string EndpointStatusService = "status";

        static readonly Uri BaseUriValue =
            new Uri(string.Format("net.pipe://localhost/rfclientv2/{0}", WindowsIdentity.GetCurrent().User.Value));

        public static Uri BaseUri
        {
            get { return BaseUriValue; }
        }

        public static string StatusServiceFullPath
        {
            get
            {
                return string.Format("{0}/{1}", 
                    BaseUriValue, 
                    EndpointStatusService);
            }
        }
    }
}
