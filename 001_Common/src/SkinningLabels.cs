namespace Common.Skinning
{
    /// <summary>
    /// Branding settings for the client. Color holds the colour text (the ini key Color); the
    /// WPF programs make their brush from it. AboutUrl and UpdateName are left null by the
    /// defaults.
    /// </summary>
    public class SkinningLabels
    {
        public string CompanyName { get; set; }
        public string ProductName { get; set; }
        public string Color { get; set; }
        public string PrimaryDomain { get; set; }
        public string AboutUrl { get; set; }
        public string SupportUrl { get; set; }
        public bool PoweredByIsVisible { get; set; }
        public bool SupportLinkIsVisible { get; set; }
        public string OpenBrowserUrl { get; set; }
        public bool OAuthIsEnabled { get; set; }
        public string OAuthTenant { get; set; }
        public string UpdateName { get; set; }
        public bool OpenBrowserIsVisible { get; set; }
        public bool ForceGlobalAuth { get; set; }
        public bool OidcAuthorityFromInput { get; set; }
        public string UmbrellaPlaceholderDomain { get; set; }
        public bool SoftwareRendering { get; set; }
        public bool DenyCopy { get; set; }
        public int UploadChunkSizeMb { get; set; }
        public string WebInstallerName { get; set; }
    }
}
