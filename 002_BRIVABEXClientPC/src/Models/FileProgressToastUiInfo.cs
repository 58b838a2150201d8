/*
 * Backs a file transfer toast that shows progress, header and line text, with one action button
 * that cancels downloads or pauses and resumes uploads. Setting Type chooses the button image and
 * mode through SetAction. DoAction then either cancels or toggles, and publishes
 * CancelDownloadMessage, PauseUploadMessage or ResumeUploadMessage on the UI thread.
 * ShouldStayOnScreen starts true and is cleared when Progress reaches -1 or 100 or the toast is
 * cancelled; after that DoAction does nothing. The constructor subscribes to the aggregator, so a
 * ShouldCancelDownloadMessage from elsewhere also cancels this toast.
 */
using System;
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Interfaces;
using Common;
using Common.Skinning;
using Serilog;

namespace BRIVABEX.ClientPC.Models
{
    public class FileProgressToastUiInfo : Screen, IToastUiInfo, IHandle<ShouldCancelDownloadMessage>
    {
        /// <summary>
        /// Image paths for the action button; the image shown is always the action the next click
        /// will take.
        /// </summary>
        private const string PlayImage = "/Images/Toasts/Play.png";
        private const string PauseImage = "/Images/Toasts/Pause.png";
        private const string CancelImage = "/Images/Toasts/Cancel.png";

        private readonly IEventAggregator _eventAggregator;
        private readonly SkinningLabels _skinningLabels;
        private string _footer;
        private string _header;
        private bool _indeterminateIsVisible;
        /// <summary>
        /// True only after Type is set to Download; it makes DoAction cancel instead of calling
        /// ToggleUpload.
        /// </summary>
        private bool _isDownloadProgress;
        private string _line1;
        private string _line2;
        private int _progress;
        private FileToastEventType _type;
        /// <summary>
        /// Upload state read by ToggleUpload: true while running, so the next click pauses.
        /// </summary>
        private bool _uploading;
        private bool _actionButtonIsVisible;
        private string _actionImage = PauseImage;
        private bool _progressBarIsVisible = true;
        private bool _showProgress = true;

        public FileProgressToastUiInfo(IEventAggregator eventAggregator,SkinningLabels skinningLabels)
        {
            _eventAggregator = eventAggregator;
            _skinningLabels = skinningLabels;
            // This subscription is what routes ShouldCancelDownloadMessage to Handle.
            _eventAggregator.Subscribe(this);
            // Starts true so that DoAction acts; the end values of Progress and Cancel clear it.
            ShouldStayOnScreen = true;
        }

        public string UndeterminedProgressColorCode => _skinningLabels.Color;

        public FileToastEventType Type
        {
            get => _type;

            set
            {
                // Only a change runs SetAction, so setting the same type again doesn't reset the
                // upload state or the image.
                if (_type == value) return;
                _type = value;
                NotifyOfPropertyChange(() => Type);
                SetAction();
            }
        }

        public int Progress
        {
            get => _progress;

            set
            {
                _progress = value;
                NotifyOfPropertyChange(() => Progress);

                // Both -1 and 100 count as finished. For example, Progress 100 clears
                // ShouldStayOnScreen, and later DoAction calls are then ignored.
                if (_progress == -1 || _progress == 100) // Done
                {
                    ShouldStayOnScreen = false;
                }
            }
        }

        public bool ProgressBarIsVisible
        {
            get => _progressBarIsVisible;

            set
            {
                _progressBarIsVisible = value;
                NotifyOfPropertyChange(() => ProgressBarIsVisible);
            }
        }

        public bool ActionButtonIsVisible
        {
            get => _actionButtonIsVisible;

            set
            {
                _actionButtonIsVisible = value;
                NotifyOfPropertyChange(() => ActionButtonIsVisible);
            }
        }

        public string Footer
        {
            get => _footer;

            set
            {
                _footer = value;
                NotifyOfPropertyChange(() => Footer);
            }
        }

        public string ActionImage
        {
            get => _actionImage;

            set
            {
                _actionImage = value;
                NotifyOfPropertyChange(() => ActionImage);
            }
        }

        public bool ShowProgress
        {
            get => _showProgress;

            set
            {
                _showProgress = value;
                // Drives both the bar and the button, so hiding progress also removes the action
                // button.
                ProgressBarIsVisible = _showProgress;
                ActionButtonIsVisible = _showProgress;
            }
        }

        public bool IndeterminateIsVisible
        {
            get => _indeterminateIsVisible;

            set
            {
                _indeterminateIsVisible = value;
                NotifyOfPropertyChange(() => IndeterminateIsVisible);
            }
        }

        public string Line2
        {
            get => _line2;

            set
            {
                _line2 = value;
                NotifyOfPropertyChange(() => Line2);
            }
        }

        public bool PercentageLabelIsVisible => Type == FileToastEventType.Upload;

        /// <summary>
        /// Cancels whatever the Type is, without the ShouldStayOnScreen check that DoAction
        /// applies.
        /// </summary>
        public void Handle(ShouldCancelDownloadMessage message) => Cancel();

        #region IToastUiInfo Implementation

        public string Header
        {
            get => _header;

            set
            {
                _header = value;
                NotifyOfPropertyChange(() => Header);
            }
        }

        public string Line1
        {
            get => _line1;

            set
            {
                _line1 = value;
                NotifyOfPropertyChange(() => Line1);
            }
        }

        public int Delay { get; set; }

        public bool ShouldStayOnScreen { get; set; }

        public ToastHandleType HandleType { get; set; }

        private void SetAction()
        {
            // Unknown and UploadDone leave the image and mode as they were; any value outside the
            // listed cases throws.
            switch (Type)
            {
                case FileToastEventType.Unknown:
                    break;
                case FileToastEventType.Download:
                    ActionImage = CancelImage;
                    _isDownloadProgress = true;
                    break;
                case FileToastEventType.Upload:
                    ActionImage = PauseImage;
                    _isDownloadProgress = false;
                    // A new upload starts in the running state, which matches the pause image.
                    _uploading = true;
                    break;
                case FileToastEventType.UploadDone:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public void DoAction()
        {
            // Once the toast is finished or cancelled, the button does nothing.
            if (ShouldStayOnScreen)
            {
                Log.Verbose($"File progress toast Action; toast is download : {_isDownloadProgress}");

                if (_isDownloadProgress) Cancel();
                else ToggleUpload();
            }
        }

        /// <summary>
        /// Hides the bar and the button and marks Line1. For example, "a.txt" becomes "a.txt - "
        /// followed by the localized cancelled text.
        /// </summary>
        private void Cancel()
        {
            ShouldStayOnScreen = false;
            Line1 += $" - {Localization.Cultures.Resources.Cancelled}";
            ProgressBarIsVisible = false;
            ActionButtonIsVisible = false;

            _eventAggregator?.PublishOnUIThread(new CancelDownloadMessage());
        }

        /// <summary>
        /// While the upload runs, a click shows Play and publishes PauseUploadMessage. While it is
        /// paused, a click shows Pause and publishes ResumeUploadMessage.
        /// </summary>
        private void ToggleUpload()
        {
            if (_uploading)
            {
                ActionImage = PlayImage;

                _eventAggregator?.PublishOnUIThread(new PauseUploadMessage());
                _uploading = false;
            }
            else
            {
                ActionImage = PauseImage;

                _eventAggregator?.PublishOnUIThread(new ResumeUploadMessage());
                _uploading = true;
            }
        }

        #endregion IToastUiInfo Implementation
    }
}
