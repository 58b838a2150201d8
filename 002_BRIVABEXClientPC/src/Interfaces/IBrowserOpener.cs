/*
 * Contract with one parameterless operation that opens a browser.
 */
using BRIVABEX.ClientPC.Login;

namespace BRIVABEX.ClientPC.Interfaces
{
    public interface IBrowserOpener
    {
        void OpenBrowser();
    }
}
