/*
 * A Caliburn.Micro screen with no state or behaviour of its own.
 */
using BRIVABEX.ClientPC.UIL;
using Caliburn.Micro;
using Common.Skinning;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class AuthenticationViewModel : Screen
    {
        public AuthenticationViewModel()
        {
        }
    }
}
