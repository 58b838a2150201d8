/*
 * Three authentication methods. EmbeddedBrowser is zero, the value of an unset field.
 */
namespace BRIVABEX.ClientPC.ViewModels
{
    public enum AuthMethod
    {
        EmbeddedBrowser,
        SystemBrowser,
        InputAuthority
    }
}
