/*
 * Shapes for saving or creating public links and returning the URL; the legacy create shape adds
 * two identifiers to the save settings.
 */
using Common;

namespace ApiInterface
{
    public class SavePublicLinkDto
    {
        public int DaysToExpire { get; set; }
        public int MaxUse { get; set; }
        public string Message { get; set; }
        public bool EnablePassword { get; set; }
        public string Password { get; set; }
    }

    public class LegacyCreatePublicLinkDto : SavePublicLinkDto
    {
        public string ShareId { get; set; }
        public string InternalName { get; set; }
    }

    /// <summary>
    /// Response whose payload holds only the full link.
    /// </summary>
    public class PublicLinkUrlDto : JsonResponse<publicPublicLinkUrlDto>
    {
    }

    public class publicPublicLinkUrlDto
    {
        public string FullLink { get; set; }
    }
}
