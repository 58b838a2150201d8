namespace Common
{
    /// <summary>
    /// How the program was deployed, from ProgramConfiguration.cfg (JSON) beside the program; a
    /// plain per-user install when the file is absent.
    /// </summary>
    public class ProgramConfiguration
    {
        public bool IsVdiClient { get; set; }
        public bool IsMsiDeployment { get; set; }
        public VdiConfiguration VdiConfiguration { get; set; } = new VdiConfiguration();
    }

    public class VdiConfiguration
    {
        public bool UserAllowedToSetDriveLetter { get; set; }
        public bool UserAllowedToSetCacheDelay { get; set; }
    }
}
