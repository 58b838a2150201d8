/*
 * Conductor screen for the local storage tab: on activation it sets the shared item manager's
 * IsLocal flag and then activates the detailed storage screen it was given. It keeps its
 * DisplayName in the current language by setting it on construction and again on every
 * LanguageChangedMessage.
 */
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Managers;
using Localization.Cultures;

namespace BRIVABEX.ClientPC.ViewModels
{
    public sealed class LocalStorageViewModel : Conductor<Screen>, IHandle<LanguageChangedMessage>
    {
        private readonly DetailedStorageViewModel _detailedStorage;
        private readonly IEventAggregator _eventAggregator;
        private readonly ShareListItemManager _shareManger;

        public LocalStorageViewModel(ShareListItemManager shareManager, IEventAggregator eventAggregator, DetailedStorageViewModel detailedStorage)
        {
            _eventAggregator = eventAggregator;
            _eventAggregator.Subscribe(this);

            _shareManger = shareManager;
            _detailedStorage = detailedStorage;
            TranslateDisplayName();
        }

        public void Handle(LanguageChangedMessage message)
        {
            TranslateDisplayName();
        }

        private void TranslateDisplayName()
        {
            DisplayName = Resources.l_Local;
        }

        protected override void OnActivate()
        {
            // The flag is set before ActivateItem, so anything the detailed screen reads from the
            // shared manager during its activation already sees local mode.
            _shareManger.IsLocal = true;
            ActivateItem(_detailedStorage);
        }
    }
}
