/*
 * Shows a paged list of session events, filtered by event type and an errors-only flag, and
 * exports them to CSV. Every filter change, page move, activation or SessionLogChangedMessage goes
 * through RefreshSessionEvents. That method turns the current filter into the action-type list and
 * incomplete flag that ISessionEventManager takes. It then asks the manager for the page count and
 * loads one page into FileEvents. Filter changes return to page 1, while page moves keep the
 * chosen page and ask the manager to skip its cache.
 */
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Models;
using BRIVABEX.ClientPC.UIL;
using Common.Skinning;
using DataAccess.Interfaces;
using DataAccess.Models;
using Localization.Cultures;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using SessionEvent = BRIVABEX.ClientPC.Models.SessionEvent;

namespace BRIVABEX.ClientPC.ViewModels
{
    public sealed class SessionLogViewModel : Screen, IHandle<LanguageChangedMessage>, IHandle<SessionLogChangedMessage>, IHandle<ErrorMessage>
    {
        /// <summary>
        /// Events per page, passed to the manager both for the page count and for each page query.
        /// </summary>
        public int PageLength { get; set; } = 8;

        /// <summary>
        /// The order here sets the dropdown order; the first entry, All, is selected by default.
        /// </summary>
        private static readonly List<EventTypeEnum> _supportedEventTypes = new List<EventTypeEnum>
        {
            EventTypeEnum.All,
            EventTypeEnum.Upload,
            EventTypeEnum.Download,
            EventTypeEnum.IncompleOperation
        };

        private readonly IEventAggregator _eventAggregator;
        private readonly ISessionEventManager _sessionEventManager;
        private readonly RFMessageBox _messageBox;
        private readonly SkinningLabels _skinningLabels;

        private bool _onlyErrors;
        private SessionEventTypeDisplayItem _selectedEventTypeEnum;
        private int _totalNumberOfPages;
        /// <summary>
        /// 1-based page shown; the Load*Page methods move it between 1 and _totalNumberOfPages.
        /// </summary>
        private int _currentPageNumber = 1;

        public SessionLogViewModel(IEventAggregator eventAggregator, ISessionEventManager sessionEventManager, RFMessageBox messageBox, SkinningLabels skinningLabels)
        {
            _eventAggregator = eventAggregator;
            _eventAggregator.Subscribe(this);

            _sessionEventManager = sessionEventManager;
            _messageBox = messageBox;
            _skinningLabels = skinningLabels;

            FileEvents = new BindableCollection<SessionEvent>();
            TranslateDisplayName();
            BuildEventTypeOptions();
        }

        public string CurrentPage
        {
            get
            {
                // With zero pages the label still reads "1 of 1" rather than "1 of 0".
                var totalPages = _totalNumberOfPages > 0 ? _totalNumberOfPages : 1;
                return $"{_currentPageNumber} {Resources.l_of} {totalPages}";
            }
        }

        public bool OnlyErrors
        {
            get => _onlyErrors;
            set
            {
                _onlyErrors = value;
                NotifyOfPropertyChange(() => OnlyErrors);
                // Each filter change reloads the list from page 1.
                RefreshSessionEvents(true, false);
            }
        }

        public BindableCollection<SessionEvent> FileEvents { get; set; }
        public BindableCollection<SessionEventTypeDisplayItem> EventTypes { get; set; }

        public SessionEventTypeDisplayItem SelectedEventType
        {
            get => _selectedEventTypeEnum;
            set
            {
                _selectedEventTypeEnum = value;
                NotifyOfPropertyChange(() => SelectedEventType);
                RefreshSessionEvents(true, false);
            }
        }

        public void Handle(ErrorMessage message)
        {
            _messageBox.Show(_skinningLabels.ProductName, message.Message, false);
        }

        public void Handle(LanguageChangedMessage message)
        {
            TranslateDisplayName();
            // Rebuilding the options selects All again, which reloads the list from page 1.
            BuildEventTypeOptions();

            SessionEventLocalizationConstants.RefreshTranslations();
        }

        public void Handle(SessionLogChangedMessage message)
        {
            // Returns to page 1 and bypasses the manager's cache so new entries show.
            RefreshSessionEvents(true, true);
        }

        private void BuildEventTypeOptions()
        {
            if (EventTypes == null)
                EventTypes = new BindableCollection<SessionEventTypeDisplayItem>();
            else
                EventTypes.Clear();

            foreach (var eventType in _supportedEventTypes)
            {
                EventTypes.Add(new SessionEventTypeDisplayItem
                {
                    EventType = eventType
                });
            }

            // Setting SelectedEventType triggers a refresh, so construction already queries the
            // manager.
            if(EventTypes.Count > 0)
                SelectedEventType = EventTypes[0];
        }

        protected override void OnActivate()
        {
            RefreshSessionEvents(true, false);
        }

        public void ExportAll()
        {
            var dlg = new SaveFileDialog
            {
                FileName = $"Session logs {DateTime.Today.ToString("dd_MM_yyyy", CultureInfo.InvariantCulture)}",
                DefaultExt = ".csv",
                Filter = "Comma separated values|*.csv"
            };

            // ShowDialog returns a nullable bool; on cancel it gives false or null and nothing is
            // exported.
            if (dlg.ShowDialog() == true)
            {
                var actionTypes = GetActionTypesParamValue();
                var incompleFileProperties = GetIncompleParamValue();
                // Uses the same filters as the list; no page number or page length is passed.
                _sessionEventManager.SaveSessionLogs(dlg.FileName, actionTypes, OnlyErrors, incompleFileProperties);
            }
        }

        public void LoadFirstPage()
        {
            _currentPageNumber = 1;
            RefreshSessionEvents(false, true);
        }

        public void LoadLastPage()
        {
            // A single page is already the last one, so nothing reloads.
            if (_totalNumberOfPages > 1)
            {
                _currentPageNumber = _totalNumberOfPages;
                RefreshSessionEvents(false, true);
            }
        }

        public void LoadNextPage()
        {
            // For example, on page 2 of 3 this moves to page 3; on page 3 of 3 it does nothing.
            if (_currentPageNumber < _totalNumberOfPages)
            {
                _currentPageNumber++;
                RefreshSessionEvents(false, true);
            }
                
        }

        public void LoadPreviousPage()
        {
            if (_currentPageNumber > 1)
            {
                _currentPageNumber--;
                RefreshSessionEvents(false, true);
            }
        }

        public async Task RequestListRefresh()
        {
            // Waits half a second, then reloads from page 1 with the cache allowed.
            await Task.Delay(500);
            RefreshSessionEvents(true, false);
        }

        private void RefreshSessionEvents(bool recalculatePageNumber, bool noCache)
        {
            var actionTypesParamValue = GetActionTypesParamValue();
            var incompleParamValue = GetIncompleParamValue();
            // The page count uses the same filter values as the page query below, and it is taken
            // before any reset of the page number.
            _totalNumberOfPages = _sessionEventManager.GetPageCount(actionTypesParamValue, OnlyErrors, incompleParamValue, PageLength);

            if (recalculatePageNumber)
                _currentPageNumber = 1;

            var sessionEvents = _sessionEventManager.GetSessionEvents(actionTypesParamValue, OnlyErrors, incompleParamValue, _currentPageNumber, PageLength, noCache);
            // CurrentPage has no setter and is computed from the two page fields, so it is
            // notified by hand.
            NotifyOfPropertyChange(() => CurrentPage);

            // The collection is cleared and refilled rather than replaced, so the bound FileEvents
            // instance stays the same.
            FileEvents.Clear();
            sessionEvents.ForEach(f => FileEvents.Add(SessionEvent.FromDataModel(f)));
        }

        private IList<ActionType> GetActionTypesParamValue()
        {
            // null means no action-type filter. It is used for All, for no selection and for
            // IncompleOperation; in the last case the flag from GetIncompleParamValue carries the
            // filter.
            if (SelectedEventType == null || SelectedEventType.EventType == EventTypeEnum.All)
                return null;
            else if (SelectedEventType.EventType == EventTypeEnum.Upload)
                return new List<ActionType>
                {
                    ActionType.NotKnow, ActionType.LocalAddFile, ActionType.LocalAddFolder, ActionType.LocalMoveFile,
                    ActionType.LocalChangeFolder, ActionType.LocalDeleteFile, ActionType.LocalDeleteFolder, ActionType.LocalUpdateFile
                };
            else if (SelectedEventType.EventType == EventTypeEnum.Download)
                return new List<ActionType> { ActionType.Download, ActionType.DownloadFile };
            else
                return null;
        }

        /// <summary>
        /// True only when IncompleOperation is selected.
        /// </summary>
        private bool GetIncompleParamValue()
        {
            if (SelectedEventType == null) return false;

            return SelectedEventType.EventType == EventTypeEnum.IncompleOperation;
        }

        private void TranslateDisplayName()
        {
            DisplayName = Resources.l_SessionLog;
        }

        public void Retry(object dataContext)
        {
            var sessionEvent = (SessionEvent) dataContext;
            Debug.WriteLine($"---------------- Retrying to {sessionEvent.ActionType} {sessionEvent.FileName} -----------------");
        }

        public void Cancel(object dataContext)
        {
            var sessionEvent = (SessionEvent) dataContext;
            Debug.WriteLine($"---------------- Cancelling {sessionEvent.ActionType} of {sessionEvent.FileName} -----------------");
        }
    }
}
