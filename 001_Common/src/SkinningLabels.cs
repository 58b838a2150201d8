using System.Windows.Media;

namespace Common
{
    /// <summary>
    /// Branding settings for the client. GeneralBackground holds the colour text and
    /// GeneralBackgroundColor holds the brush made from it. AboutUrl and UpdateName are left null
    /// by the defaults.
    /// </summary>
    public class SkinningLabels
    {
        public string CompanyName { get; set; }
        public string ProductName { get; set; }
        public string GeneralBackground { get; set; }
        public string PrimaryDomain { get; set; }
        public SolidColorBrush GeneralBackgroundColor { get; set; }
        public string AboutUrl { get; set; }
        public string SupportUrl { get; set; }
        public bool PoweredByIsVisible { get; set; }
        public bool SupportLinkIsVisible { get; set; }
        public string OpenBrowserUrl { get; set; }
        public bool OAuthIsEnabled { get; set; }
        public string OAuthTenant { get; set; }
        public string UpdateName { get; set; }
    }
}
