namespace Common.ShareDtos
{
    /// <summary>
    /// A share as the gateway's share list gives it; no member is read.
    /// </summary>
    public class ShareDto
    {
    }
}
