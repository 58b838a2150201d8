namespace Common
{
    /// <summary>
    /// The JSON in Version.info: the installed program's version here, the latest one on the
    /// update server.
    /// </summary>
    public class VersionInfo
    {
        public string VersionNumber { get; set; }
        public VersionType Type { get; set; }
    }

    public enum VersionType
    {
        Minor
    }
}
