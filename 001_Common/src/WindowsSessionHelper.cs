using System.Security.Principal;

namespace Common
{
    public static class WindowsSessionHelper
    {
        /// <summary>
        /// The SID of the user this session runs as (the key of the user's hive under
        /// HKEY_USERS), or null when there is none.
        /// </summary>
        public static string GetSessionToken()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return identity.User?.Value;
            }
        }
    }
}
