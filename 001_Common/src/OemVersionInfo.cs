using System;

namespace Common
{
    /// <summary>
    /// One line of the server's OEM list: the branding version made for a program version.
    /// </summary>
    public class OemVersionInfo
    {
        public OemVersionInfo(Version applicationVersion, int oemVersion)
        {
            ApplicationVersion = applicationVersion;
            OemVersion = oemVersion;
        }

        public Version ApplicationVersion { get; }
        public int OemVersion { get; }
    }
}
