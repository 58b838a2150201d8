/*
 * Backs the settings screen: each bindable setter writes its value into the client configuration,
 * saves the file at once and, where other parts react, publishes a message on the event
 * aggregator. The constructor builds the culture, drive-letter and cache-period lists before
 * RefreshUiValues, because that step looks up the saved values in those lists and assigns them
 * through the same setters. Update checks go through the UpdateChecker, either from the Update
 * button or from an UpdateRequestedMessage. A confirmed update runs the updater and shuts the
 * application down when it reports success. OnActivate decides which controls show, from the VDI
 * and MSI deployment flags.
 */
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Managers;
using BRIVABEX.ClientPC.Models;
using BRIVABEX.ClientPC.UIL;
using Common;
using Common.Skinning;
using Localization;
using Localization.Cultures;
using LocalizationHandler = Localization.LocalizationHandler;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Updating;
using Updating.UpdateChecking;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class SettingsViewModel : Screen, IHandle<UpdateRequestedMessage>, IHandle<PostponeUpdateMessage>
    {
        private readonly ClientPcConfigurationManager _configurationManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly RFMessageBox _messageBox;
        private readonly SkinningLabels _skinningLabels;
        private readonly UpdateChecker _updateChecker;
        private string _applicationVersion;
        private bool _autoStart;
        private bool _disableIncomingFilesToasts;
        private bool _disableOutgoingFilesToasts;
        private CultureInfo _selectedCulture;
        /// <summary>
        /// Null until RefreshUiValues first assigns it; the drive-letter setter treats null as the
        /// initial assignment and skips the confirmation dialog.
        /// </summary>
        private DriveLetter _selectedDriveLetter;
        private CacheKeepPeriod _selectedKeepPeriod;
        private bool _setDriveLetterIsVisible;
        private bool _setKeepPeriodIsVisible;
        private bool _updateButtonIsVisible;

        public SettingsViewModel(IEventAggregator eventAggregator, ClientPcConfigurationManager configurationManager, RFMessageBox messageBox, UpdateChecker updateChecker, SkinningLabels skinningLabels)
        {
            _eventAggregator = eventAggregator;
            // Subscribing here lets the handlers receive update requests and postpone choices
            // published elsewhere.
            _eventAggregator.Subscribe(this);
            _configurationManager = configurationManager;
            _messageBox = messageBox;
            _updateChecker = updateChecker;
            _skinningLabels = skinningLabels;
            // Ordered by NativeName, the culture's name in its own language.
            Cultures = new BindableCollection<CultureInfo>(LocalizationHandler.SupportedCultures.OrderBy(l => l.NativeName));
            // Order matters: RefreshUiValues looks up saved values in Cultures and DriveLetters,
            // and CacheKeepPeriods is already filled and selected by RefreshCacheKeepPeriods.
            BuildDriveLetters();
            RefreshCacheKeepPeriods();
            RefreshUiValues();
        }

        public CultureInfo SelectedCulture
        {
            get => _selectedCulture;
            set
            {
                // A null value is ignored, so a binding that clears the selection leaves the
                // language unchanged.
                if (value == null)
                {
                    return;
                }
                // Reselecting the current culture does nothing. On the first call from
                // RefreshUiValues the field is still null, so the saved language is written back,
                // saved and applied once at startup.
                if (_selectedCulture != null && _selectedCulture.Equals(value))
                {
                    return;
                }

                _selectedCulture = value;

                _configurationManager.Configuration.OverwriteLanguage = _selectedCulture.Name;
                _configurationManager.SaveClientPcConfigFile();

                UpdateTranslations();

                NotifyOfPropertyChange(() => SelectedCulture);
                Log.Verbose($"Changed the language to {value.EnglishName}");
            }
        }

        public DriveLetter SelectedDriveLetter
        {
            get => _selectedDriveLetter;
            [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
            set
            {
                // Confirmation is asked only once a letter is already selected; the first
                // assignment from RefreshUiValues sets it silently and saves nothing.
                SetSelectedDriveLetter(value, _selectedDriveLetter != null);
                Log.Verbose($"Changed the drive letter to {value?.Letter}");
            }
        }

        public CacheKeepPeriod SelectedCacheKeepPeriod
        {
            get => _selectedKeepPeriod;
            set
            {
                // Setting the same item again does nothing.
                if (_selectedKeepPeriod == value)
                {
                    return;
                }

                _selectedKeepPeriod = value;

                // A null selection, for example when the saved CacheDelay matches none of the
                // offered periods, is shown as empty and leaves the configuration untouched.
                if (_selectedKeepPeriod != null)
                {
                    _configurationManager.Configuration.CacheDelay = _selectedKeepPeriod.NumberOfDays;
                    _configurationManager.SaveClientPcConfigFile();
                }

                NotifyOfPropertyChange(() => SelectedCacheKeepPeriod);
                Log.Verbose($"Changed the cache keep period to {value?.NumberOfDays}");
            }
        }

        public bool DisableIncomingFilesToasts
        {
            get => _disableIncomingFilesToasts;
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            set
            {
                // The early return keeps RefreshUiValues from saving and publishing when the
                // loaded value equals the field's default false.
                if (_disableIncomingFilesToasts == value)
                {
                    return;
                }

                _disableIncomingFilesToasts = value;
                _configurationManager.Configuration.DisableIncomingFilesToasts = _disableIncomingFilesToasts;
                _configurationManager.SaveClientPcConfigFile();
                // Published only after the configuration file is saved.
                _eventAggregator.PublishOnUIThread(new FileInfoToastChangeHandlingMessage());

                NotifyOfPropertyChange(() => DisableIncomingFilesToasts);
                Log.Verbose($"Changed the disable incoming file toasts to {value}");
            }
        }

        public bool DisableOutgoingFilesToasts
        {
            get => _disableOutgoingFilesToasts;
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            set
            {
                if (_disableOutgoingFilesToasts == value)
                {
                    return;
                }
                _disableOutgoingFilesToasts = value;
                _configurationManager.Configuration.DisableOutgoingFilesToasts = _disableOutgoingFilesToasts;
                _configurationManager.SaveClientPcConfigFile();
                _eventAggregator.PublishOnUIThread(new FileInfoToastChangeHandlingMessage());

                NotifyOfPropertyChange(() => DisableOutgoingFilesToasts);
                Log.Verbose($"Changed the disable outgoing file toasts to {value}");
            }
        }

        public bool AutoStart
        {
            get => _autoStart;
            [SuppressMessage("ReSharper", "UnusedMember.Global")]
            set
            {
                if (_autoStart == value)
                {
                    return;
                }

                _autoStart = value;
                _configurationManager.Configuration.AutoStart = _autoStart;
                _configurationManager.SaveClientPcConfigFile();
                // Subscribers are notified only after the new value is saved.
                _eventAggregator.PublishOnUIThread(new AutoStartChangedMessage());

                NotifyOfPropertyChange(() => AutoStart);
                Log.Verbose($"Changed the auto start to {value}");
            }
        }

        public string ApplicationVersion
        {
            get
            {
                try
                {
                    var ver = new Version(_applicationVersion);
                    var verText = _skinningLabels.ProductName.ToLowerInvariant().Contains("beta") ? _applicationVersion : ver.ToString(3);
                    return $"{_skinningLabels.ProductName} {Resources.l_PcClient} v{verText}";
                }
                catch
                {
                    return $"{_skinningLabels.ProductName} {Resources.l_PcClient} {_applicationVersion}";
                }
            }
            set
            {
                // Only the raw string is stored; the getter builds the display text on each read.
                _applicationVersion = value;
                NotifyOfPropertyChange(() => ApplicationVersion);
            }
        }

        public BindableCollection<CultureInfo> Cultures { get; set; }

        public BindableCollection<DriveLetter> DriveLetters { get; set; }

        // ReSharper disable once CollectionNeverQueried.Global
        public BindableCollection<CacheKeepPeriod> CacheKeepPeriods { get; set; }

        public bool SetDriveLetterIsVisible
        {
            get => _setDriveLetterIsVisible;
            set
            {
                _setDriveLetterIsVisible = value;
                NotifyOfPropertyChange(() => SetDriveLetterIsVisible);
            }
        }

        public bool SetKeepPeriodIsVisible
        {
            get => _setKeepPeriodIsVisible;
            set
            {
                _setKeepPeriodIsVisible = value;
                NotifyOfPropertyChange(() => SetKeepPeriodIsVisible);
            }
        }

        public bool UpdateButtonIsVisible
        {
            get => _updateButtonIsVisible;
            set
            {
                _updateButtonIsVisible = value;
                NotifyOfPropertyChange(() => UpdateButtonIsVisible);
            }
        }

        public void Handle(PostponeUpdateMessage message)
        {
            // Forwards the hours of the chosen postpone option to the update checker.
            _updateChecker.PostponeUpdate(message.PostponeOption.Hours);
        }

        public void Handle(UpdateRequestedMessage message)
        {
            // Unlike the Update button path, the prompt here carries no new-version header line.
            UpdateWithConfirmation(false);
        }

        private void SetSelectedDriveLetter(DriveLetter value, bool withConfirmation)
        {
            // Same item: nothing to ask or save.
            if (_selectedDriveLetter == value)
            {
                return;
            }

            if (withConfirmation)
            {
                var result = _messageBox.Show(_skinningLabels.ProductName, Resources.DriveChange, true);
                // Availability is checked against the drives present when the user answers the
                // dialog.
                if (result.HasValue && result.Value && SelectedLetterIsAvailable(value))
                {
                    _selectedDriveLetter = value;

                    _configurationManager.Configuration.DriveLetter = _selectedDriveLetter.DisplayLetter;
                    _configurationManager.SaveClientPcConfigFile();
                    NotifyOfPropertyChange(() => SelectedDriveLetter);

                    // Published only after the new letter is saved and the view notified.
                    _eventAggregator.PublishOnUIThread(new RestartMessage());
                }
                else if (!SelectedLetterIsAvailable(value))
                {
                    _messageBox.Show(_skinningLabels.ProductName, Resources.l_DriveLetterUnavailable, false);
                    _selectedDriveLetter = null;
                    RebuildDriveLetters();
                }
            }
            else
            {
                // No dialog and no save: this path sets the initial selection from the
                // configuration.
                _selectedDriveLetter = value;
                NotifyOfPropertyChange(() => SelectedDriveLetter);
            }
        }

        private bool SelectedLetterIsAvailable(DriveLetter driveLetter)
        {
            var availableLetters = GetAvailableDriveLetters();
            // Compares on Letter, the bare letter such as "K".
            return availableLetters.Contains(driveLetter.Letter);
        }

        private void RefreshUiValues()
        {
            // Maps the stored language value to a culture name to match against Cultures; when
            // nothing matches, the default culture is applied instead.
            var cultureCode = new LanguageCodeMapper().UndeterminedToISOCultureCode(_configurationManager.Configuration.OverwriteLanguage);

            var culture = Cultures.FirstOrDefault(c => c.Name == cultureCode);
            SelectedCulture = culture ?? LocalizationHandler.DefaultCulture;

            var driveLetter = DriveLetters.FirstOrDefault(d => d.DisplayLetter == _configurationManager.Configuration.DriveLetter);
            // Falls back to the first free letter when the saved one is in use or missing, without
            // saving that fallback; if no letter is free the selection stays null.
            SelectedDriveLetter = driveLetter ?? DriveLetters.FirstOrDefault();

            // An unset (null) flag counts as false, so toasts stay enabled.
            DisableIncomingFilesToasts = _configurationManager.Configuration.DisableIncomingFilesToasts ?? false;
            DisableOutgoingFilesToasts = _configurationManager.Configuration.DisableOutgoingFilesToasts ?? false;

            AutoStart = _configurationManager.Configuration.AutoStart;

            // Goes through the setter so the view refreshes the formatted version text.
            ApplicationVersion = _configurationManager.Configuration.VersionInfo.VersionNumber;
        }

        private void BuildDriveLetters()
        {
            // Creates the collection instance once; RebuildDriveLetters later refills this same
            // instance.
            var available = GetAvailableDriveLetters();
            DriveLetters = new BindableCollection<DriveLetter>(available.Select(l => new DriveLetter
            {
                Letter = l
            }));
        }

        private void RebuildDriveLetters()
        {
            // Cleared and refilled rather than replaced, since reassigning DriveLetters raises no
            // property change.
            DriveLetters.Clear();

            var available = GetAvailableDriveLetters();

            foreach (var letter in available)
            {
                DriveLetters.Add(new DriveLetter
                {
                    Letter = letter
                });
            }
        }

        private IEnumerable<string> GetAvailableDriveLetters()
        {
            // Candidates start at J; any letter already mounted is removed below.
            var letters = new List<string>
            {
                "J",
                "K",
                "L",
                "M",
                "N",
                "O",
                "P",
                "Q",
                "R",
                "S",
                "T",
                "U",
                "V",
                "X",
                "Y",
                "Z"
            };

            // Except also drops duplicates and keeps the list order; with J: and M: mounted, the
            // result starts K, L, N.
            return letters.Except(GetUsedDriveLetters());
        }

        private IEnumerable<string> GetUsedDriveLetters()
        {
            // DriveInfo names look like "C:\"; stripping ":\" leaves "C" to compare with the
            // candidates.
            return DriveInfo.GetDrives().Select(d => d.Name.Replace(":\\", string.Empty));
        }

        /// <summary>
        /// Returns new instances on every call, ordered by ascending number of days.
        /// </summary>
        private static List<CacheKeepPeriod> CreateCacheKeepPeriods()
        {
            var periods = new List<CacheKeepPeriod> {
                new CacheKeepPeriod
                {
                    NumberOfDays = 0
                },
                new CacheKeepPeriod
                {
                    NumberOfDays = 1
                },
                new CacheKeepPeriod
                {
                    NumberOfDays = 3
                },
                new CacheKeepPeriod
                {
                    NumberOfDays = 5
                },
                new CacheKeepPeriod
                {
                    NumberOfDays = 30
                },
                new CacheKeepPeriod
                {
                    NumberOfDays = 60
                },
                new CacheKeepPeriod
                {
                    NumberOfDays = 99999
                }
            };

            return periods;
        }

        private void UpdateTranslations()
        {
            // Changed first so the version text, which reads Resources.l_PcClient, and the
            // receivers of LanguageChangedMessage see the new culture.
            LocalizationHandler.ChangeCulture(_selectedCulture);
            RefreshCacheKeepPeriods();
            NotifyOfPropertyChange(() => ApplicationVersion);
            _eventAggregator.PublishOnUIThread(new LanguageChangedMessage());
        }

        private void RefreshCacheKeepPeriods()
        {
            var periods = CreateCacheKeepPeriods();
            // Null only on the constructor call; afterwards the same collection is cleared and
            // refilled.
            if (CacheKeepPeriods == null)
            {
                CacheKeepPeriods = new BindableCollection<CacheKeepPeriod>();
            }
            else
            {
                CacheKeepPeriods.Clear();
            }

            periods.ForEach(p => CacheKeepPeriods.Add(p));

            // Reselects by the saved CacheDelay; because the items are new objects, the setter
            // runs and saves the unchanged value. With a CacheDelay of 7, for example, no item
            // matches and the selection becomes null.
            SelectedCacheKeepPeriod = CacheKeepPeriods.FirstOrDefault(p => p.NumberOfDays == _configurationManager.Configuration.CacheDelay);
        }

        public void Update()
        {
            var productName = _skinningLabels.ProductName;

            // Queried when the button is clicked; the confirmation prompt appears only when an
            // update is reported.
            var update = _updateChecker.GetAvailableUpdate();
            if (!update.UpdateAvailable)
            {
                _messageBox.Show(productName, Resources.UpToDate, false);
            }
            else
            {
                UpdateWithConfirmation(true);
            }
        }

        private void UpdateWithConfirmation(bool withNewVersionMessage)
        {
            // Prompt text: an optional new-version header, the close-other-apps note, then the
            // update button caption with a question mark, each on its own line.
            var updateText = string.Empty;

            if (withNewVersionMessage)
            {
                updateText += Resources.l_newversionheader11;
                updateText += Environment.NewLine;
            }

            updateText += Resources.CloseOtherApps;
            updateText += Environment.NewLine;
            updateText = updateText + Resources.ButtonUpdate + "?";

            var result = _messageBox.Show(_skinningLabels.ProductName, updateText, true);
            // Only a true result starts the update; a null or false result does nothing.
            if (result.HasValue && result.Value) UpdateApplication();
        }

        private void UpdateApplication()
        {
            Log.Information("Updating the application from settings.");

            _configurationManager.Configuration.UpdateCheckInterval = 0;
            _configurationManager.SaveClientPcConfigFile();

            // Shutdown happens only when the updater reports success; otherwise the application
            // keeps running.
            var updated = Updater.Update(null);

            if (updated)
            {
                Application.Current.Shutdown();
            }
        }

        protected override void OnActivate()
        {
            // Recomputed on every activation. Outside VDI both settings are shown; inside VDI each
            // depends on its own permission. The update button needs an installation that is
            // neither VDI nor MSI.
            SetDriveLetterIsVisible = !_configurationManager.ProgramConfiguration.IsVdiClient || _configurationManager.ProgramConfiguration.VdiConfiguration.UserAllowedToSetDriveLetter;
            SetKeepPeriodIsVisible = !_configurationManager.ProgramConfiguration.IsVdiClient || _configurationManager.ProgramConfiguration.VdiConfiguration.UserAllowedToSetCacheDelay;
            UpdateButtonIsVisible = !_configurationManager.ProgramConfiguration.IsVdiClient && !_configurationManager.ProgramConfiguration.IsMsiDeployment;
        }
    }
}
