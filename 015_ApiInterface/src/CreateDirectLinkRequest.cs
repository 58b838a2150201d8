/*
 * Holds a link type, use cap, expiry minutes and JSON payload.
 */
namespace ApiInterface
{
    public class CreateDirectLinkRequest
    {
        public LinkType LinkType { get; set; }

        public int MaxUse;
        public int MinutesExpire;
        public string JsonData { get; set; }
    }
}
