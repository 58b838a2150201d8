/*
 * Turns stored session activity records into display values for a history list and holds the
 * localized strings used for them and for export headers. SessionEventLocalizationConstants keeps
 * a map from ActionType to a label, plus export column texts, all read from Resources.
 * RefreshTranslations rebuilds these, and the static constructor runs it on first use.
 * SessionEvent is created from the data model by FromDataModel. On each read it derives time
 * spans, labels, colours, icon paths and size text from its plain properties.
 */
using System;
using Localization.Cultures;
using DataAccess.Models;
using System.Windows;
using System.Collections.Generic;

namespace BRIVABEX.ClientPC.Models
{
    public static class SessionEventLocalizationConstants
    {

        /// <summary>
        /// Reads every string again from Resources, so calling it after a culture change makes
        /// later lookups and exports use the new language. The whole dictionary is replaced rather
        /// than edited, so code still holding the old reference keeps the old texts.
        /// </summary>
        public static void RefreshTranslations()
        {
            // The initializer uses Add, so a key listed twice throws here; during type
            // initialization that surfaces as a TypeInitializationException on first use.
            actionTypeDictionary = new Dictionary<ActionType, string>()
            {
                { ActionType.CreateFolder, Resources.l_CreateFolder },
                { ActionType.FolderDelete, Resources.l_FolderDelete },
                { ActionType.FolderRename, Resources.l_FolderRename },
                { ActionType.FileCreate, Resources.l_FileCreate },
                { ActionType.FileDelete, Resources.l_FileDelete },
                { ActionType.FileRename, Resources.l_FileRename },
                { ActionType.FileUpdate, Resources.l_FileUpdate },
                { ActionType.Download, Resources.l_download },
                { ActionType.Upload, Resources.l_upload },
                { ActionType.Lock, Resources.l_LockFile },
                { ActionType.Unlock, Resources.l_UnlockFile },
                { ActionType.NewPublicLink, Resources.l_NewPublicLink },
                { ActionType.Exit, Resources.l_Exit },
                // The names the store and the core use for the same actions.
                { ActionType.FolderCreate, Resources.l_CreateFolder },
                { ActionType.LinkCreate, Resources.l_NewPublicLink },
                { ActionType.SessionEnd, Resources.l_Exit },
                { ActionType.DownloadFile, Resources.l_download },
                { ActionType.NotKnow, Resources.l_upload },
                { ActionType.LocalAddFile, Resources.l_FileCreate },
                { ActionType.LocalAddFolder, Resources.l_CreateFolder },
                { ActionType.LocalMoveFile, Resources.l_FileRename },
                { ActionType.LocalChangeFolder, Resources.l_FolderRename },
                { ActionType.LocalDeleteFile, Resources.l_FileDelete },
                { ActionType.LocalDeleteFolder, Resources.l_FolderDelete },
                { ActionType.LocalUpdateFile, Resources.l_FileUpdate }
            };


            // These repeat the field initializers below, so a refresh can replace them with the
            // current culture's text.
            ExportLogId = Resources.l_ExportLogId;
            ExportFileId = Resources.l_ExportFileId;
            ExportActionType = Resources.l_ExportActionType;
            ExportFileName = Resources.l_ExportFileName;
            ExportFilePath = Resources.l_ExportFilePath;
            ExportFileSize = Resources.l_ExportSize;
            ExportInitiatedDateTime = Resources.l_ExportInitiatedDateTime;
            ExportStartDateTime = Resources.l_ExportStartDateTime;
            ExportEndDateTime= Resources.l_ExportEndDateTime;
            ExportMessage = Resources.l_ExportMessage;
            ExportIsCancelled = Resources.l_ExportOperationCancelled;
            ExportIsCancelledYes = Resources.l_Yes;
            ExportIdCancelledNo = Resources.l_No;
            ExportPendingTransfer = Resources.PendingTransfer;
            ExportNotAvailable = Resources.NotAvailable;
            ExportExit = Resources.l_Exit;
            ExportError = Resources.Error;
            ExportFailed = Resources.l_Failed;
        }
        /// <summary>
        /// Lookups by action type throw for any ActionType that has no entry here. It is filled
        /// by RefreshTranslations, first when the type is used.
        /// </summary>
        public static IDictionary<ActionType, string> actionTypeDictionary;

        /// <summary>
        /// Static field initializers run before this body, so the export strings are set there
        /// first and then set again here.
        /// </summary>
        static SessionEventLocalizationConstants()
        {
            RefreshTranslations();
        }


        /// <summary>
        /// These are mutable statics that RefreshTranslations overwrites, so a value copied out
        /// earlier keeps the old language.
        /// </summary>
        public static string ExportLogId = Resources.l_ExportLogId;
        public static string ExportFileId = Resources.l_ExportFileId;
        public static string ExportActionType = Resources.l_ExportActionType;
        public static string ExportFileName = Resources.l_ExportFileName;
        public static string ExportFilePath = Resources.l_ExportFilePath;
        public static string ExportFileSize = Resources.l_ExportSize;
        public static string ExportInitiatedDateTime = Resources.l_ExportInitiatedDateTime;
        public static string ExportStartDateTime = Resources.l_ExportStartDateTime;
        public static string ExportEndDateTime = Resources.l_ExportEndDateTime;
        public static string ExportMessage = Resources.l_ExportMessage;
        public static string ExportIsCancelled = Resources.l_ExportOperationCancelled;
        public static string ExportIsCancelledYes = Resources.l_Yes;
        public static string ExportIdCancelledNo = Resources.l_No;
        public static string ExportPendingTransfer = Resources.PendingTransfer;
        public static string ExportNotAvailable = Resources.NotAvailable;
        public static string ExportExit = Resources.l_Exit;
        public static string ExportError = Resources.Error;
        public static string ExportFailed = Resources.l_Failed;
    }
    public class SessionEvent
    {
        /// <summary>
        /// Divisor for each byte-to-KB, MB and GB step; because it is a float, DisplaySize divides
        /// in floating point rather than integer.
        /// </summary>
        private const float MultipleSize = 1024;

        #region Unbound Properties
        public ActionType ActionType { get; set; }

        public long SizeInBytes { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public string FileName { get; set; }

        public string FilePath { get; set; }

        public string ErrorMessage { get; set; }

        public bool IsFolder { get; set; }

        public bool IsPublicLink { get; set; }

        public bool Cancelled { get; set; }

        public bool IsPendingTransfer { get; set; }

        /// <summary>
        /// Fixed at Collapsed for every event.
        /// </summary>
        public Visibility ErrorButtonsVisibility => Visibility.Collapsed;
        #endregion

        public string TimeSignature
        {
            get
            {
                // Pending is checked first, so an event that is both pending and cancelled shows
                // as pending.
                if (IsPendingTransfer) return Resources.PendingTransfer;

                if (Cancelled) return string.Format("{0:HH:mm:ss} - ... ({1})", StartTime, Resources.Cancelled);

                // An EndTime above DateTime.MinValue counts as finished; the default value means
                // still running and gives "10:00:00 - ...". A finished run from 10:00:00 to
                // 10:01:30 gives "10:00:00 - 10:01:30 (90 " plus the seconds label and ")".
                // Math.Round rounds half to even, so 2.5 s shows as 2.
                return EndTime > DateTime.MinValue ? string.Format("{0:HH:mm:ss} - {1:HH:mm:ss} ({2} {3})", StartTime, EndTime,
                            Math.Round((EndTime - StartTime).TotalSeconds), Resources.l_Seconds) : string.Format("{0:HH:mm:ss} - ...", StartTime);
            }
        }

        public string LongTimeSignature
        {
            get
            {
                if (IsPendingTransfer) return Resources.PendingTransfer;

                if (Cancelled) return string.Format("{0}{1:HH:mm:ss} - ... ({2})", StartTime.ToShortDateString(), StartTime, Resources.Cancelled);

                // Uses the same unfinished test as TimeSignature, written as <= MinValue.
                if (EndTime <= DateTime.MinValue) return string.Format("{0} {1:HH:mm:ss} - ...", StartTime.ToShortDateString(), StartTime);

                // The end date is shown only when the span crosses midnight. For example, 23:59:50
                // to 00:00:10 on the next day shows both dates and 20 seconds.
                return SameDay(StartTime, EndTime) ? string.Format("{0} {1:HH:mm:ss} - {2:HH:mm:ss} ({3} {4})",
                            StartTime.ToShortDateString(), StartTime, EndTime, Math.Round((EndTime - StartTime).TotalSeconds), Resources.l_Seconds) :
                            string.Format("{0} {1:HH:mm:ss} - {2} {3:HH:mm:ss} ({4} {5})",
                            StartTime.ToShortDateString(), StartTime, EndTime.ToShortDateString(), EndTime, Math.Round((EndTime - StartTime).TotalSeconds), Resources.l_Seconds);
            }
        }

        public string ActionTypeMessage => SessionEventLocalizationConstants.actionTypeDictionary[ActionType];

        public string ActionTypeMessageAndError
        {
            get
            {
                // An empty message counts as no error, the same test that ForegroundColorCode and
                // ImageSource use.
                if (!string.IsNullOrEmpty(ErrorMessage))
                {
                    return string.Format("{0} {1}", SessionEventLocalizationConstants.actionTypeDictionary[ActionType], ErrorMessage);
                }

                return SessionEventLocalizationConstants.actionTypeDictionary[ActionType];
            }
        }

        /// <summary>
        /// Joins the parts with a backslash, so an empty FilePath gives a leading backslash, as in
        /// "\a.txt".
        /// </summary>
        public string FileFullPath => string.Format("{0}\\{1}", FilePath, FileName);

        public string ForegroundColorCode
        {
            get
            {
                // Order matters: a cancelled event is yellow even if it is an Exit or has failed;
                // otherwise Exit is grey, any error text is red, and everything else is black.
                if (Cancelled) return "#EDCA5F"; // yellow

                if (ActionType == ActionType.Exit) return "#9c9c9c";

                return string.IsNullOrEmpty(ErrorMessage) ? "#000000" : "#FF4D4D"; //black or red
            }
        }

        public string ImageSource
        {
            get
            {
                // Exit rows have no icon.
                if (ActionType == ActionType.Exit) return string.Empty;

                const string imagePath = "/Images/{0}.png";

                // Only Download gets the download icon; every other action type uses the upload
                // icon. For example, a Download with an error gives "/Images/Download_Error.png".
                var imageName = ActionType == ActionType.Download ? "Download" : "Upload";

                if (!string.IsNullOrEmpty(ErrorMessage)) imageName += "_Error";

                return string.Format(imagePath, imageName);
            }
        }

        public string DisplaySize
        {
            get
            {
                // Folders show no size.
                if (IsFolder) return string.Empty;

                // A long divided by a float gives a float KB value. For example, 1536 bytes gives
                // 1.5, shown as "1.50 KB" with the current culture's separators.
                var convertedToKb = SizeInBytes / MultipleSize;
                var displaySize = string.Format("{0:N2} KB", convertedToKb);

                // Both checks test the KB value, and the GB step runs last, so it overwrites the
                // MB text. For example, 5,242,880 bytes is 5120 KB and gives "5.00 MB";
                // 3,221,225,472 bytes is 3,145,728 KB and gives "3.00 GB".
                if (convertedToKb >= MultipleSize)
                {
                    // Convert to MB
                    var convertedToMb = convertedToKb / MultipleSize;
                    displaySize = string.Format("{0:N2} MB", convertedToMb);
                }

                if (convertedToKb >= (MultipleSize * MultipleSize))
                {
                    // Convert to GB
                    var convertedToGb = convertedToKb / MultipleSize / MultipleSize;
                    displaySize = string.Format("{0:N2} GB", convertedToGb);
                }

                return displaySize;
            }
        }

        /// <summary>
        /// Compares the calendar date parts as stored, with no time zone conversion.
        /// </summary>
        private bool SameDay(DateTime date1, DateTime date2) => date1.Year == date2.Year && date1.Month == date2.Month && date1.Day == date2.Day;

        /// <summary>
        /// Returns null for null input; otherwise copies each field one by one, so a field added to
        /// the data model appears here only once it is copied.
        /// </summary>
        public static SessionEvent FromDataModel(DataAccess.Models.SessionEvent sessionEvent)
        {
            if (sessionEvent is null) return null;

            var result = new SessionEvent
            {
                FileName = sessionEvent.FileName,
                FilePath = sessionEvent.FilePath,
                StartTime = sessionEvent.StartTime,
                EndTime = sessionEvent.EndTime,
                ErrorMessage = sessionEvent.ErrorMessage,
                ActionType = sessionEvent.ActionType,
                IsFolder = sessionEvent.IsFolder,
                IsPublicLink = sessionEvent.IsPublicLink,
                SizeInBytes = sessionEvent.SizeInBytes,
                Cancelled = sessionEvent.Cancelled,
                IsPendingTransfer = sessionEvent.IsPendingTransfer
            };


            return result;
        }
    }
}
