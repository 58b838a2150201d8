/*
 * Swaps the right-hand panel between two screens. It shows the authentication screen at start and
 * on LogoutMessage, and the tab screen on LoginMessage.
 */
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class RightPanelViewModel : Conductor<Screen>, IHandle<LoginMessage>, IHandle<LogoutMessage>
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly AuthenticationViewModel _authViewModel;
        private readonly TabViewModel _tabViewModel;

        public RightPanelViewModel(IEventAggregator eventAggregator, AuthenticationViewModel auth, TabViewModel tabs)
        {
            _eventAggregator = eventAggregator;
            _eventAggregator.Subscribe(this);

            _authViewModel = auth;
            _tabViewModel = tabs;

            // Activating the conductor first lets ActivateItem really activate the authentication
            // screen, not just set it as the active item.
            this.TryActivate();
            ActivateItem(_authViewModel);
        }

        public void Handle(LoginMessage message)
        {
            ActivateItem(_tabViewModel);
        }

        public void Handle(LogoutMessage message)
        {
            ActivateItem(_authViewModel);
        }
    }
}
