/*
 * Carries four company-wide default settings as plain properties, with no logic or validation.
 */
namespace ApiInterface.Dtos
{
    public class CompanyDefaultDto
    {
        public bool EnforceDefault { get; set; }
        public bool HardLimitPrivateShare { get; set; }
        public int PublicLinkExpireDefault { get; set; }
        public int PublicLinkDownloadLimit { get; set; }
    }
}
