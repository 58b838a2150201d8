/*
 * Shows desktop toast notifications for the client and keeps the bound list of visible toasts.
 * Toast events arrive through Add and the two Show overloads, and settings or state changes arrive
 * as event-aggregator messages. Each toast goes through ShowToast, which drops it if the
 * configured direction is disabled, then runs DisplayToast on a worker task: it inserts the toast
 * on the UI thread, waits, and removes it. "Files available" events are not shown at once; they
 * are queued and later merged into one summary toast. The merge runs every three seconds on a
 * timer for network events, or from progress handling for local events.
 */
namespace BRIVABEX.ClientPC.ViewModels
{
    using BRIVABEX.ClientPC.Events.Messages;
    using BRIVABEX.ClientPC.Interfaces;
    using BRIVABEX.ClientPC.Models;
    using BRIVABEX.ClientPC.UIL;
    using Common;
    using Common.Events.Messages;
    using Common.Skinning;
    using Caliburn.Micro;
    using Localization;
    using Localization.Cultures;
    using LocalizationHandler = Localization.LocalizationHandler;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Timers;
    using Timer = System.Timers.Timer;

    public class ToastContainerViewModel : Screen, 
        IHandle<ToggleToastContainerMessage>, IHandle<FileInfoToastChangeHandlingMessage>,
        IHandle<PostponeUpdateMessage>, IHandle<NetworkTransmitMessage>
    {
        /// <summary>
        /// Period of the batching timer in milliseconds, so queued file events are merged into one
        /// toast at most every three seconds.
        /// </summary>
        private const int FileToastProcessingInterval = 3000;
        /// <summary>
        /// Static, so insertions into Toasts are serialised across every instance of this view
        /// model, not just this one.
        /// </summary>
        private static readonly object _lock = new object();
        private readonly ClientPcConfigurationManager _configurationManager;
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Queue of SyncCompletedFilesAvailable events waiting to be merged; the timer's thread and
        /// message handlers both touch it, so every access locks on the list itself.
        /// </summary>
        private readonly List<ToastEvent> _fileInfoToasts;
        /// <summary>
        /// A System.Timers.Timer, so Elapsed fires on a thread-pool thread and repeats until
        /// stopped; it is created stopped and only runs after StartProcessingFileToasts.
        /// </summary>
        private readonly Timer _fileToastProcessingTimer;
        private readonly SkinningLabels _skinningLabels;
        private readonly ToastEventHandler _toastEventHandler;
        /// <summary>
        /// Last Transmitting flag from NetworkTransmitMessage; progress handling reads it to decide
        /// whether a progress toast with no shown progress should be let go.
        /// </summary>
        private bool _latestTransmittingStateWasOn;
        /// <summary>
        /// Last journal count from the network; shown as the "remaining" line on DownloadAll
        /// progress toasts.
        /// </summary>
        private int _remainingUploads;
        /// <summary>
        /// Set once more than one upload was pending, so the "all transferred" toast appears only
        /// after a multi-item transfer ends.
        /// </summary>
        private bool _shouldShowAllTransferToast;

        public ToastContainerViewModel(SkinningLabels skinningLabels, ClientPcConfigurationManager configManager, IEventAggregator eventAggregator,
            ToastEventHandler toastEventHandler)
        {
            _skinningLabels = skinningLabels;
            _configurationManager = configManager;
            _eventAggregator = eventAggregator;
            // Subscribes both this view model and the injected handler, so both receive the
            // messages published on the aggregator.
            _eventAggregator.Subscribe(this);
            _toastEventHandler = toastEventHandler;
            _eventAggregator.Subscribe(_toastEventHandler);
            Toasts = new BindableCollection<IToastUiInfo>();
            _fileToastProcessingTimer = new Timer(FileToastProcessingInterval);
            _fileToastProcessingTimer.Elapsed += FileToastProcessingTimerOnElapsed;
            _fileInfoToasts = new List<ToastEvent>();
        }

        public string ApplicationTitle => _skinningLabels.ProductName;

        public bool IsVisible
        {
            get; set;
        }

        public BindableCollection<IToastUiInfo> Toasts { get; }

        /// <summary>
        /// Runs when the toast settings change: it removes visible toasts whose direction is now
        /// disabled, then stops the batching timer if both directions are off and starts it
        /// otherwise. A null setting counts as enabled.
        /// </summary>
        public void Handle(FileInfoToastChangeHandlingMessage message)
        {
            var disableIncomingSync = _configurationManager.Configuration.DisableIncomingFilesToasts ?? false;
            var disableOutgoingSync = _configurationManager.Configuration.DisableOutgoingFilesToasts ?? false;

            if (disableIncomingSync)
            {
                var toasts = Toasts.Where(t => t.HandleType == ToastHandleType.Incoming).ToList();
                Toasts.RemoveRange(toasts);
            }

            if (disableOutgoingSync)
            {
                var toasts = Toasts.Where(t => t.HandleType == ToastHandleType.Outgoing).ToList();
                Toasts.RemoveRange(toasts);
            }

            // StartProcessingFileToasts checks the same two flags again, so the else branch starts
            // the timer only when at least one direction is allowed.
            if (disableIncomingSync && disableOutgoingSync)
            {
                StopProcessingFileToasts();
            }
            else
            {
                StartProcessingFileToasts();
            }
        }

        /// <summary>
        /// Tracks transfer state. Example: counts 5 then 3 while transmitting set the flag; a later
        /// message with Transmitting false shows the summary toast once and clears the flag. A
        /// transfer that never exceeded one item shows nothing.
        /// </summary>
        public void Handle(NetworkTransmitMessage message)
        {
            _remainingUploads = message.JournalCount;
            _latestTransmittingStateWasOn = message.Transmitting;

            if (_remainingUploads > 1) _shouldShowAllTransferToast = true;
            if (!message.Transmitting && _shouldShowAllTransferToast)
            {
                ShowAllTransferredToast();
                _shouldShowAllTransferToast = false;
            }
        }

        public void Handle(PostponeUpdateMessage message)
        {
            // Only the first update toast is removed; the lookup runs on the calling thread and
            // only the removal is marshalled to the UI thread.
            var toast = Toasts.FirstOrDefault(t => t is UpdateToastUiInfo);
            if (toast != null) Execute.OnUIThread(() => { Toasts.Remove(toast); });
        }

        public void Handle(ToggleToastContainerMessage message)
        {
            // Only a hide request acts here; a show request is ignored by this handler.
            if (!message.Show) TryClose();
        }

        private void FileToastProcessingTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            // Timer ticks flush only queued events marked as coming from the network; local ones
            // are flushed from progress handling.
            ShowFileOperations(true);
        }

        public void StartProcessingFileToasts()
        {
            var disableIncomingSync = _configurationManager.Configuration.DisableIncomingFilesToasts ?? false;
            var disableOutgoingSync = _configurationManager.Configuration.DisableOutgoingFilesToasts ?? false;
            if (!(disableIncomingSync && disableOutgoingSync)) _fileToastProcessingTimer.Start();
        }

        public void StopProcessingFileToasts()
        {
            _fileToastProcessingTimer.Stop();
        }

        /// <summary>
        /// Turns a ToastEvent into a ToastEventUiInfo according to its type and passes it to
        /// ShowToast, except SyncCompletedFilesAvailable, which is only queued for batching. The
        /// Automatic, Notification and UpToDate types also publish RequestShareInfoMessage after
        /// showing. Types the switch does not list produce nothing.
        /// </summary>
        public void Add(ToastEvent toastEvent)
        {
            var toast = new ToastEventUiInfo(_eventAggregator);
            switch (toastEvent.ToastEventType)
            {
                case ToastEventType.Automatic:
                    toast = new ToastEventUiInfo(_eventAggregator)
                    {
                        Header = Resources.WarningHeader,
                        Line1 = LocalizationHandler.TranslateHardKey(toastEvent.MessageId),
                        Line2 = toastEvent.Data2 ?? "",
                        Line3 = $"{Resources.Move_To_Tmp_5} {toastEvent.Data1}",
                        Footer = _skinningLabels.ProductName,
                        Image = "/Images/Toasts/Warning low.png",
                        Delay = toastEvent.Timer,
                        HandleType = toastEvent.HandleType
                    };
                    ShowToast(toast);
                    _eventAggregator.PublishOnUIThread(new RequestShareInfoMessage());
                    break;
                case ToastEventType.Warning:
                    toast = new ToastEventUiInfo(_eventAggregator)
                    {
                        Header = Resources.WarningHeader,
                        Line1 = LocalizationHandler.TranslateHardKey(toastEvent.MessageId),
                        Line2 = toastEvent.Data2 ?? "",
                        Footer = _skinningLabels.ProductName,
                        Image = "/Images/Toasts/Warning low.png",
                        Delay = toastEvent.Timer,
                        HandleType = toastEvent.HandleType
                    };
                    ShowToast(toast);
                    break;
                // Error, Info, Notification, Welcome and Deleted fill in the instance created at
                // the start of the method instead of building a new one.
                case ToastEventType.Error:
                    toast.Header = Resources.ErrorHeader;
                    toast.Line1 = LocalizationHandler.TranslateHardKey(toastEvent.MessageId);
                    // With a file attached, the toast also carries the file's full path built from
                    // its folder and public name; without one, only the header and message line
                    // are set and no Delay is given.
                    if (toastEvent.VirtualFile != null)
                    {
                        toast.Line2 = toastEvent.VirtualFile.PublicName;
                        toast.Line3 = toastEvent.VirtualFile.User;
                        toast.Delay = toastEvent.Timer;
                        toast.FilePaths = new List<string>
                        {
                            Path.Combine(toastEvent.VirtualFile.FolderPath, toastEvent.VirtualFile.PublicName)
                        };
                    }
                    toast.Footer = _skinningLabels.ProductName;
                    toast.Image = "/Images/Toasts/Warning high.png";
                    toast.HandleType = toastEvent.HandleType;
                    ShowToast(toast);
                    break;
                case ToastEventType.Info:
                    toast.Header = Resources.WarningHeader;
                    // With a message id, the translated text leads and Data1/Data2 move down to
                    // lines two and three; without one, Data1 and Data2 fill lines one and two
                    // unchanged.
                    if (!string.IsNullOrEmpty(toastEvent.MessageId))
                    {
                        toast.Line1 = LocalizationHandler.TranslateHardKey(toastEvent.MessageId);
                        if (toastEvent.Data1 != null) toast.Line2 = toastEvent.Data1;
                        if (toastEvent.Data2 != null) toast.Line3 = toastEvent.Data2;
                    }
                    else
                    {
                        if (toastEvent.Data1 != null) toast.Line1 = toastEvent.Data1;
                        if (toastEvent.Data2 != null) toast.Line2 = toastEvent.Data2;
                    }
                    toast.Footer = _skinningLabels.ProductName;
                    toast.Image = "/Images/Toasts/Warning low.png";
                    toast.HandleType = toastEvent.HandleType;
                    toast.Delay = toastEvent.Timer;
                    ShowToast(toast);
                    break;
                // No Delay is set here, so the toast stays for DisplayToast's five-second fallback
                // if Delay is left at 0.
                case ToastEventType.Success:
                    toast = new ToastEventUiInfo(_eventAggregator)
                    {
                        Header = LocalizationHandler.TranslateHardKey(toastEvent.MessageId),
                        Line1 = toastEvent.Data1,
                        Line2 = toastEvent.Data2,
                        Footer = _skinningLabels.ProductName,
                        Image = "/Images/Toasts/OK.png",
                        HandleType = toastEvent.HandleType
                    };
                    ShowToast(toast);
                    break;
                case ToastEventType.Notification:
                    toast.Header = Resources.InformationHeader;
                    // A file notification stays for a fixed 10 seconds and leaves Line1 unset; the
                    // message-id branch runs only when there is no file.
                    if (toastEvent.VirtualFile != null)
                    {
                        toast.Line2 = toastEvent.VirtualFile.PublicName;
                        toast.Line3 = toastEvent.VirtualFile.User;
                        toast.Delay = 10;
                        toast.FilePaths = new List<string>
                        {
                            Path.Combine(toastEvent.VirtualFile.FolderPath, toastEvent.VirtualFile.PublicName)
                        };
                    }
                    else
                    {
                        // These assignments write back into the incoming event, so the caller's
                        // Data2 and Data3 are non-null afterwards; both are passed as arguments to
                        // the translation.
                        toastEvent.Data2 = toastEvent.Data2 ?? "";
                        toastEvent.Data3 = toastEvent.Data3 ?? "";
                        toast.Line1 = LocalizationHandler.TranslateHardKey(toastEvent.MessageId, toastEvent.Data2, toastEvent.Data3);
                    }
                    toast.Footer = _skinningLabels.ProductName;
                    toast.Image = "/Images/Toasts/Information.png";
                    toast.HandleType = toastEvent.HandleType;
                    ShowToast(toast);
                    _eventAggregator.PublishOnUIThread(new RequestShareInfoMessage());
                    break;
                case ToastEventType.UpToDate:
                    toast = new ToastEventUiInfo(_eventAggregator)
                    {
                        Header = Resources.ShareUpToDate,
                        Line1 = toastEvent.Data1,
                        Footer = _skinningLabels.ProductName,
                        Image = "/Images/Toasts/Information.png",
                        HandleType = toastEvent.HandleType
                    };
                    ShowToast(toast);
                    _eventAggregator.PublishOnUIThread(new RequestShareInfoMessage());
                    break;
                // Welcome sets neither footer nor image; the translation receives the product name
                // as its argument.
                case ToastEventType.Welcome:
                    toast.Header = Resources.WelcomeHeader;
                    toast.Line2 = LocalizationHandler.TranslateHardKey(toastEvent.MessageId, _skinningLabels.ProductName);
                    toast.HandleType = toastEvent.HandleType;
                    ShowToast(toast);
                    break;
                case ToastEventType.Deleted:
                    toast.Header = LocalizationHandler.TranslateHardKey(toastEvent.MessageId);
                    toast.Line1 = toastEvent.Data1;
                    toast.Line2 = toastEvent.Data2;
                    toast.Footer = _skinningLabels.ProductName;
                    toast.Image = "/Images/Toasts/OK.png";
                    toast.HandleType = toastEvent.HandleType;
                    ShowToast(toast);
                    break;
                // Queues the event unless its direction is disabled; an event with HandleType
                // Other is queued regardless of the flags.
                case ToastEventType.SyncCompletedFilesAvailable:
                    var disableIncomingSync = _configurationManager.Configuration.DisableIncomingFilesToasts ?? false;
                    var disableOutgoingSync = _configurationManager.Configuration.DisableOutgoingFilesToasts ?? false;

                    if (
                        ((!disableIncomingSync || toastEvent.HandleType != ToastHandleType.Incoming)
                         && (!disableOutgoingSync || toastEvent.HandleType != ToastHandleType.Outgoing))
                        || toastEvent.HandleType == ToastHandleType.Other
                        )
                        lock (_fileInfoToasts) _fileInfoToasts.Add(toastEvent);
                    break;
                case ToastEventType.Merge:
                    toast = new ToastEventUiInfo(_eventAggregator)
                    {
                        Header = Resources.ConflictHeader,
                        Line1 = LocalizationHandler.TranslateHardKey(toastEvent.MessageId),
                        Line2 = toastEvent.Data2,
                        Line3 = toastEvent.Data3,
                        Footer = _skinningLabels.ProductName,
                        Image = "/Images/Toasts/OK.png",
                        HandleType = toastEvent.HandleType
                    };
                    ShowToast(toast);
                    break;
                case ToastEventType.FailedOptionalDownload:
                    toast = new ToastEventUiInfo(_eventAggregator)
                    {
                        Header = Resources.WarningHeader,
                        Line1 = LocalizationHandler.TranslateHardKey(toastEvent.MessageId),
                        Line2 = toastEvent.Data1 ?? "",
                        Line3 = toastEvent.Data2 ?? "",
                        Footer = _skinningLabels.ProductName,
                        Image = "/Images/Toasts/Warning high.png",
                        Delay = toastEvent.Timer,
                        HandleType = toastEvent.HandleType
                    };

                    // The file path is attached only when a virtual file exists; the text lines
                    // come from Data1 and Data2.
                    if (toastEvent.VirtualFile != null)
                    {
                        toast.FilePaths = new List<string>
                        {
                            Path.Combine(toastEvent.VirtualFile.FolderPath, toastEvent.VirtualFile.PublicName)
                        };
                    }
                    ShowToast(toast);
                    break;
            }
        }

        /// <summary>
        /// Takes queued events whose IsFromNetwork equals the argument, removes them from the queue
        /// under the lock, and shows one summary toast. Events of a disabled direction are not
        /// selected, so they stay queued. Building and showing the toast happens outside the lock.
        /// </summary>
        private void ShowFileOperations(bool fromNetwork)
        {
            var fileOperationsToasts = new List<ToastEvent>();

            lock (_fileInfoToasts)
            {
                // Returning inside the lock releases it; an empty queue shows nothing.
                if (!(_fileInfoToasts.Count > 0)) return;

                fileOperationsToasts = _fileInfoToasts.Where(t => t.IsFromNetwork == fromNetwork).ToList();

                var disableIncomingSync = _configurationManager.Configuration.DisableIncomingFilesToasts ?? false;
                var disableOutgoingSync = _configurationManager.Configuration.DisableOutgoingFilesToasts ?? false;

                if (disableIncomingSync)
                    fileOperationsToasts.RemoveAll(t => t.HandleType == ToastHandleType.Incoming);

                if (disableOutgoingSync)
                    fileOperationsToasts.RemoveAll(t => t.HandleType == ToastHandleType.Outgoing);

                // Only the events about to be shown leave the queue; the filtered-out ones remain
                // for a later pass.
                fileOperationsToasts.ForEach(t => _fileInfoToasts.Remove(t));
            }

            ToastEventUiInfo tost = null;

            // One event shows its file name and user, two show both names, and three or more show
            // a count header with the first three names. Example: 4 queued events give a header
            // formatted with "4" and three name lines.
            switch (fileOperationsToasts.Count)
            {
                case 0:
                    break;
                case 1:
                    tost = new ToastEventUiInfo(_eventAggregator)
                    {
                        Header = LocalizationHandler.TranslateHardKey(fileOperationsToasts[0].MessageId),
                        Footer = _skinningLabels.ProductName,
                        Image = "/Images/Toasts/Information.png",
                        Line1 = fileOperationsToasts[0].VirtualFile.PublicName,
                        Line2 = fileOperationsToasts[0].VirtualFile.User,
                        FilePaths = fileOperationsToasts.Where(pt => pt.VirtualFile != null && !string.IsNullOrEmpty(pt.VirtualFile.FolderPath)).Select(pt => Path.Combine(pt.VirtualFile.FolderPath, pt.VirtualFile.PublicName)).ToList()
                    };
                    break;
                case 2:
                    tost = new ToastEventUiInfo(_eventAggregator)
                    {
                        Header = LocalizationHandler.TranslateHardKey(fileOperationsToasts[0].MessageId),
                        Footer = _skinningLabels.ProductName,
                        Image = "/Images/Toasts/Information.png",
                        Line1 = fileOperationsToasts[0].VirtualFile.PublicName,
                        Line2 = fileOperationsToasts[1].VirtualFile.PublicName,
                        FilePaths = fileOperationsToasts.Where(pt => pt.VirtualFile != null && !string.IsNullOrEmpty(pt.VirtualFile.FolderPath)).Select(pt => Path.Combine(pt.VirtualFile.FolderPath, pt.VirtualFile.PublicName)).ToList()
                    };
                    break;
                default:
                    tost = new ToastEventUiInfo(_eventAggregator)
                    {
                        Header = LocalizationHandler.FormatTranslation(Resources.MultiFileOperationsHeader, fileOperationsToasts.Count.ToString()),
                        Footer = _skinningLabels.ProductName,
                        Image = "/Images/Toasts/Information.png",
                        Line1 = fileOperationsToasts[0].VirtualFile.PublicName,
                        Line2 = fileOperationsToasts[1].VirtualFile.PublicName,
                        Line3 = fileOperationsToasts[2].VirtualFile.PublicName,
                        FilePaths = fileOperationsToasts.Where(pt => pt.VirtualFile != null && !string.IsNullOrEmpty(pt.VirtualFile.FolderPath)).Select(pt => Path.Combine(pt.VirtualFile.FolderPath, pt.VirtualFile.PublicName)).ToList()
                    };
                    break;
            }

            // Zero events leave tost null, and ShowToast returns at once for null.
            ShowToast(tost);
        }

        /// <summary>
        /// Central gate for every toast: drops null, drops Incoming or Outgoing toasts when that
        /// direction is disabled, and otherwise starts DisplayToast on the thread pool so the
        /// caller returns at once.
        /// </summary>
        private void ShowToast(IToastUiInfo toastUiInfo)
        {
            if (toastUiInfo == null) return;

            var disableIncomingSync = _configurationManager.Configuration.DisableIncomingFilesToasts ?? false;
            var disableOutgoingSync = _configurationManager.Configuration.DisableOutgoingFilesToasts ?? false;

            //If the user wants to stop reciving toasts exit
            if (disableIncomingSync && toastUiInfo.HandleType == ToastHandleType.Incoming) return;
            if (disableOutgoingSync && toastUiInfo.HandleType == ToastHandleType.Outgoing) return;

            Task.Run(() => DisplayToast(toastUiInfo));
        }

        /// <summary>
        /// Lifetime of one toast. A Delay of 0 becomes 5 seconds. After the first wait, the task
        /// keeps waiting in steps of the same length while ShouldStayOnScreen is true, then removes
        /// the toast on the UI thread. Example: Delay 3 with the flag cleared 7 seconds in removes
        /// the toast at about 9 seconds.
        /// </summary>
        private async Task DisplayToast(IToastUiInfo toastUiInfo)
        {
            var secondsOnScreen = toastUiInfo.Delay != 0 ? toastUiInfo.Delay : 5;
            Execute.OnUIThread(() => { ToastInsert(toastUiInfo); });
            // ConfigureAwait(false) lets the rest run off the UI thread, which is why the removal
            // below is marshalled back explicitly.
            await Task.Delay(new System.TimeSpan(0, 0, secondsOnScreen)).ConfigureAwait(false);

            while (toastUiInfo.ShouldStayOnScreen)
                await Task.Delay(new System.TimeSpan(0, 0, secondsOnScreen)).ConfigureAwait(false);

            Execute.OnUIThread(() => { Toasts.Remove(toastUiInfo); });

            // Removing a progress toast also announces that the transfer ended and asks for fresh
            // share info.
            if (toastUiInfo is FileProgressToastUiInfo)
            {
                _eventAggregator.PublishOnUIThread(new RequestShareInfoMessage());
                _eventAggregator.PublishOnUIThread(new FileTransferMessage(false));
            }
        }

        /// <summary>
        /// Runs on the UI thread. A progress toast is added only if its type is Download, Upload or
        /// DownloadAll and no progress toast of that type is already listed; progress toasts of
        /// other types are not added. Every other toast is always added.
        /// </summary>
        private void ToastInsert(IToastUiInfo toastUiInfo)
        {
            lock (_lock)
            {
                if (toastUiInfo is FileProgressToastUiInfo fileProgressToastUiInfo)
                {
                    if (((fileProgressToastUiInfo.Type == FileToastEventType.Download ||
                          fileProgressToastUiInfo.Type == FileToastEventType.Upload))
                        ||
                        fileProgressToastUiInfo.Type == FileToastEventType.DownloadAll)
                    {
                        //Check for another file progress of the same type
                        var existingToast = Toasts.FirstOrDefault(t =>
                        {
                            if (t is FileProgressToastUiInfo p)
                                return p.Type == fileProgressToastUiInfo.Type;
                            return false;
                        });

                        // Repeated progress updates call ShowToast with the same instance, so this
                        // check keeps one entry per type; the DisplayToast task that triggered the
                        // call still waits and later removes that instance.
                        if (existingToast != null) return;

                        //add
                        Toasts.Add(toastUiInfo);
                    }
                }
                else
                {
                    Toasts.Add(toastUiInfo);
                }
            }
        }

        /// <summary>
        /// Entry point for progress events. Upload events and a percentage of -999 are ignored. Any
        /// other percentage except -200 publishes FileTransferMessage(true) before the toast is
        /// processed.
        /// </summary>
        public void Show(FileProgressToastEvent progressToastEvent)
        {
            if (progressToastEvent.Percentage == -999 || progressToastEvent.Type == FileToastEventType.Upload)
                return;

            if (progressToastEvent.Percentage != -200)
                _eventAggregator.PublishOnUIThread(new FileTransferMessage(true));

            ProcessUploadDownloadToast(progressToastEvent);
        }

        /// <summary>
        /// Marked Outgoing, so disabling outgoing toasts also suppresses this summary.
        /// </summary>
        private void ShowAllTransferredToast()
        {
            var toast = new ToastEventUiInfo(_eventAggregator)
            {
                Header = Resources.InformationHeader,
                Image = "/Images/Toasts/Information.png",
                Line1 = Resources.FILE500,
                Footer = _skinningLabels.ProductName,
                HandleType = ToastHandleType.Outgoing
            };
            ShowToast(toast);
        }

        /// <summary>
        /// Sets no HandleType or Footer and stays 10 seconds; offline mode switches to the warning
        /// image and adds a second line.
        /// </summary>
        public void ShowReadyToast(bool online)
        {
            var toast = new ToastEventUiInfo(_eventAggregator)
            {
                Header = Resources.InformationHeader,
                Image = "/Images/Toasts/Information.png",
                Line1 = LocalizationHandler.FormatTranslation(Resources.SYS000, _skinningLabels.ProductName),
                Delay = 10
            };
            if (!online)
            {
                toast.Image = "/Images/Toasts/Warning low.png";
                toast.Line2 = Resources.l_progress_offline;
            }
            ShowToast(toast);
        }

        public void ShowOfflineToast()
        {
            var txt = Resources.l_User_offline;
            var toast = new ToastEventUiInfo(_eventAggregator)
            {
                Header = Resources.WarningHeader,
                Line1 = txt,
                Image = "/Images/Toasts/Warning low.png",
                Footer = _skinningLabels.ProductName,
                Delay = 10
            };

            // Splits the offline text on " - " into two lines only when that gives exactly two
            // parts. Example: "A - B" gives Line1 "A" and Line2 "B", while "A - B - C" stays on
            // one line.
            if (txt.Contains(" - "))
            {
                var split = txt.Split(new[] { " - " }, System.StringSplitOptions.RemoveEmptyEntries);
                if (split.Length == 2)
                {
                    toast.Line1 = split[0];
                    toast.Line2 = split[1];
                }
            }
            ShowToast(toast);
        }

        /// <summary>
        /// Reuses a listed progress toast of the matching kind or maps a new one. A percentage
        /// strictly between 0 and 100 updates and shows it. A percentage at or outside those bounds
        /// clears ShouldStayOnScreen, so DisplayToast removes the toast on its next check. Example:
        /// 45 keeps the toast up and updates it; a later 100 lets it go within one delay step.
        /// </summary>
        private void ProcessUploadDownloadToast(FileProgressToastEvent progressToastEvent)
        {
            //First try to find an existing toast that matches the incoming progress
            var toastUi = GetTheRightExistingToast(progressToastEvent.Type);

            //if not then map one to add to toasts
            var fileProgressToast = toastUi == null
                ? MapFileProgressToastUiInfoFromFileProgressToastEvent(progressToastEvent)
                : (FileProgressToastUiInfo)toastUi;

            //progress incoming that needs showing
            if (progressToastEvent.Percentage > 0 && progressToastEvent.Percentage < 100)
            {
                SetInfoOnToast(progressToastEvent, fileProgressToast);
                fileProgressToast.ShowProgress = true;
                // DownloadAll toasts never show the action button, whatever HasAction says.
                fileProgressToast.ActionButtonIsVisible = (progressToastEvent.Type != FileToastEventType.DownloadAll) &&
                    progressToastEvent.HasAction;
                ShowToast(fileProgressToast);
            }

            //transmitting ended, no progress is incoming for this toast, remove it or we will just stay forever since
            //Shouldstayonscreen is still true and false is never sent again
            //This toast will manually show compleatly when the engine finishes its transmitts from the network
            if ((!_latestTransmittingStateWasOn && !fileProgressToast.ShowProgress))
            {
                fileProgressToast.ShouldStayOnScreen = false;
                // false flushes only the queued local events, the ones the timer never handles.
                ShowFileOperations(false);
            }

            //progress for this toast is ready to remove as the opeartion has been done
            if (progressToastEvent.Percentage <= 0 || progressToastEvent.Percentage >= 100)
                fileProgressToast.ShouldStayOnScreen = false;
        }

        /// <summary>
        /// Builds a new progress toast from the event. HandleType is always Outgoing, so the
        /// outgoing setting decides whether progress toasts appear at all.
        /// </summary>
        private FileProgressToastUiInfo MapFileProgressToastUiInfoFromFileProgressToastEvent(FileProgressToastEvent progressToastEvent)
        {
            var fileProgressToast = new FileProgressToastUiInfo(_eventAggregator, _skinningLabels)
            {
                Header = FileProgressTypeToHeader(progressToastEvent.Type),
                Line1 = progressToastEvent.FileName,
                Type = progressToastEvent.Type,
                Footer = _skinningLabels.ProductName,
                ActionButtonIsVisible = (progressToastEvent.Type != FileToastEventType.DownloadAll) &&
                                        progressToastEvent.HasAction
            };

            if (progressToastEvent.Type == FileToastEventType.DownloadAll)
                fileProgressToast.Line2 = $"{_remainingUploads} {Resources.l_remaining}";

            fileProgressToast.HandleType = ToastHandleType.Outgoing;
            return fileProgressToast;
        }
        /// <summary>
        /// Download and DownloadAll look for a listed progress toast of exactly that type; every
        /// other type takes the first progress toast of any type, or null when none is listed.
        /// </summary>
        private IToastUiInfo GetTheRightExistingToast(FileToastEventType progressToastEventType)
        {
            IToastUiInfo toastUi;

            if (progressToastEventType == FileToastEventType.DownloadAll ||
                progressToastEventType == FileToastEventType.Download)
                //Get exisiting uploadall or download
                toastUi = Toasts.FirstOrDefault(t =>
                {
                    if (t is FileProgressToastUiInfo p)
                    {
                        return p.Type == progressToastEventType;
                    }
                    return false;
                });
            else
                toastUi = Toasts.FirstOrDefault(t => t is FileProgressToastUiInfo);
            return toastUi;
        }

        private void SetInfoOnToast(FileProgressToastEvent progressToastEvent, FileProgressToastUiInfo fileProgressToast)
        {
            // An empty file name keeps the previous Line1, so a progress update without a name
            // does not blank the toast.
            if (!string.IsNullOrEmpty(progressToastEvent.FileName)) fileProgressToast.Line1 = progressToastEvent.FileName;

            fileProgressToast.Line1 = fileProgressToast.Line1;
            fileProgressToast.Header = FileProgressTypeToHeader(progressToastEvent.Type);
            fileProgressToast.Type = progressToastEvent.Type;
            fileProgressToast.Progress = progressToastEvent.Percentage;
            // The DownloadAll line is refreshed on each update so the remaining count follows the
            // latest network message.
            if (fileProgressToast.Type == FileToastEventType.DownloadAll) fileProgressToast.Line2 = $"{_remainingUploads} {Resources.l_remaining}";
        }

        /// <summary>
        /// Maps a progress type to its header text; any type not listed here gets an empty header.
        /// </summary>
        private string FileProgressTypeToHeader(FileToastEventType type)
        {
            switch (type)
            {
                case FileToastEventType.MarkForDestroy:
                    return Resources.l_NotDownloaded;
                case FileToastEventType.Download:
                    return Resources.l_Downloading;
                case FileToastEventType.Upload:
                    return Resources.SyncSwitchHeader;
                case FileToastEventType.DownloadAll:
                    return Resources.l_StartUpload;
            } //if FileToastEventType.Other or anything unknown, then exit

            return string.Empty;
        }

        public void Show(UpdateToastEvent updateToastEvent)
        {
            string version;
            try
            {
                var incomingVersion = new System.Version(updateToastEvent.Version);
                if (_skinningLabels.ProductName.ToLowerInvariant().Contains("beta"))
                    version = updateToastEvent.Version;
                else
                    version = incomingVersion.ToString(3);
            }
            catch
            {
                version = updateToastEvent.Version;
            }

            // HandleType Other keeps the update toast visible even when both file directions are
            // disabled; PostponeUpdateMessage removes it by type.
            var toast = new UpdateToastUiInfo
            {
                Header = LocalizationHandler.TranslateHardKey(updateToastEvent.MessageId),
                Line1 = LocalizationHandler.FormatTranslation(Resources.l_newversionline1, version),
                Footer = _skinningLabels.ProductName,
                Delay = updateToastEvent.Timer,
                HandleType = ToastHandleType.Other,
                EventAggregator = _eventAggregator
            };
            ShowToast(toast);
        }

        /// <summary>
        /// Empties the bound list at once; DisplayToast tasks still running will later try to
        /// remove their toasts from the already-empty list.
        /// </summary>
        public void Clear()
        {
            Toasts.Clear();
        }
    }
}
