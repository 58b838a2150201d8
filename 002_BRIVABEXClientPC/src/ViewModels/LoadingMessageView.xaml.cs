/*
 * Backs a loading overlay with a title and message read from the localized resources and a
 * foreground color taken from the skin labels. The constructor subscribes it to the event
 * aggregator, so each LanguageChangedMessage runs Translate, which rebuilds both strings in the
 * new language.
 */
using BRIVABEX.ClientPC.Events.Messages;
using Caliburn.Micro;
using Common.Skinning;
using Localization.Cultures;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class LoadingMessageViewModel : Screen, IHandle<LanguageChangedMessage>
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly SkinningLabels _skinningLabels;

        public LoadingMessageViewModel(IEventAggregator eventAggregator, SkinningLabels skinningLabels)
        {
            _eventAggregator = eventAggregator;
            _skinningLabels = skinningLabels;
            _eventAggregator.Subscribe(this);
        }

        private string _title = Resources.please_wait;
        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                NotifyOfPropertyChange(() => Title);
            }
        }

        private string _message = $"{Resources.l_LoadingDataFromServer}...";
        public string Message
        {
            get => _message;
            set
            {
                _message = value;
                NotifyOfPropertyChange(() => Message);
            }
        }

        public string ForegroundColorCode => _skinningLabels.Color;

        public void Handle(LanguageChangedMessage message)
        {
            Translate();
        }

        /// <summary>
        /// Assigns through the properties rather than the fields so the bound view is notified; the
        /// strings match the field initializers, so only the language of the text changes.
        /// </summary>
        public void Translate()
        {
            Title = Resources.please_wait;
            Message = $"{Resources.l_LoadingDataFromServer}...";
        }
    }
}
