/*
 * Hosts the detailed storage screen for the server side, with a display name that follows the
 * current language.
 */
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Managers;
using Localization.Cultures;

namespace BRIVABEX.ClientPC.ViewModels
{
    public sealed class ServerStorageViewModel : Conductor<Screen>, IHandle<LanguageChangedMessage>
    {
        private readonly DetailedStorageViewModel _detailedStorage;
        private readonly IEventAggregator _eventAggregator;
        private readonly ShareListItemManager _shareManger;

        public ServerStorageViewModel(ShareListItemManager shareManager, IEventAggregator eventAggregator,
            DetailedStorageViewModel detailedStorage)
        {
            _eventAggregator = eventAggregator;
            _eventAggregator.Subscribe(this);

            _shareManger = shareManager;
            _detailedStorage = detailedStorage;

            // The localized label is read at construction and again on each
            // LanguageChangedMessage.
            TranslateDisplayName();
        }

        public void Handle(LanguageChangedMessage message)
        {
            TranslateDisplayName();
        }

        private void TranslateDisplayName()
        {
            DisplayName = Resources.l_Server;
        }

        protected override void OnActivate()
        {
            // The share manager is flagged as non-local before the detailed storage screen is
            // activated, so the flag is already set when that screen activates.
            _shareManger.IsLocal = false;
            ActivateItem(_detailedStorage);
        }
    }
}
