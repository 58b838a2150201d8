/*
 * Stores session events through SessionDataAccess, pages them for display, exports them to a CSV
 * file, and runs a periodic worker that tells the UI when the log has changed. PushSessionEvent
 * saves the event and sets a flag. Start passes a three-second interval to the base worker, and
 * DoServiceWork publishes the change messages when the flag is set and then clears it. The same
 * worker purges expired logs once enough ticks have passed. Export failures are logged and
 * reported as ErrorMessage events instead of being thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Models;
using Common;
using DataAccess;
using DataAccess.Interfaces;
using DataAccess.Models;
using Localization.Cultures;
using Serilog;
using SessionEvent = DataAccess.Models.SessionEvent;

namespace BRIVABEX.ClientPC.Managers
{
  public class SessionEventManager : WorkerService, ISessionEventManager
  {
    /// <summary>
    /// Compared with IOException.HResult to recognise the file-in-use case and append the extra
    /// guidance text.
    /// </summary>
    private const int UsedByOtherProcessErrorCode = -2147024864;
    private const float MultipleSize = 1024;
    private const int RefreshNotificationInterval = 3;
    /// <summary>
    /// Measured in seconds. DoServiceWork multiplies its tick count by RefreshNotificationInterval,
    /// so the purge runs after 43200 / 3 = 14400 ticks.
    /// </summary>
    private const int ExpiredLogsClearInterval = 43200;

    private readonly SessionDataAccess _dataAccess;
    private readonly IEventAggregator _eventAggregator;
    private bool _eventPushedTrigger;
    private int _workerTicks;

    public SessionEventManager(IEventAggregator eventAggregator, SessionDataAccess dataAccess)
    {
      _eventAggregator = eventAggregator;
      _dataAccess = dataAccess;
    }

    /// <summary>
    /// Only sets a flag. The UI notification waits for the next worker tick, so a burst of pushes
    /// results in one pair of messages.
    /// </summary>
    public void PushSessionEvent(SessionEvent sessionEvent, bool start)
    {
      _dataAccess.Save(sessionEvent, start);
      _eventPushedTrigger = true;
    }

    public List<SessionEvent> GetSessionEvents(IList<ActionType> actionTypes, bool onlyErrors, bool isIncomplete, int pageNumber, int pageLength, bool noCache)
    {
      return _dataAccess.GetCurrentSessionEvents(actionTypes, onlyErrors, isIncomplete, pageNumber, pageLength, noCache);
    }

    public int GetPageCount(IList<ActionType> actionTypes, bool onlyErrors, bool isIncomplete, int pageLength)
    {
      return _dataAccess.GetMaxNumberOfPages(actionTypes, onlyErrors, isIncomplete, pageLength);
    }

    public void Start()
    {
      base.Start(TimeSpan.FromSeconds(RefreshNotificationInterval));
    }

    /// <summary>
    /// Quotes a value only if it contains a comma, a double quote, CR or LF, and doubles any inner
    /// quotes. For example, the input a"b becomes the cell "a""b", while plain text is returned
    /// unchanged. A null argument would throw, which is why callers pass string.Empty or check
    /// first.
    /// </summary>
    string StringToCSVCell(string str)
    {
      var mustQuote = str.Contains(",") || str.Contains("\"") || str.Contains("\r") || str.Contains("\n");
      if (!mustQuote) return str;
      var sb = new StringBuilder();
      sb.Append("\"");
      var nextChar = str;
      foreach (var c in nextChar)
      {
        sb.Append(c);
        if (c == '"')
          sb.Append("\"");
      }
      sb.Append("\"");
      return sb.ToString();
    }

    /// <summary>
    /// Each threshold check overwrites the previous string, so the largest unit reached wins. For
    /// example, 1,572,864 bytes is 1536 KB, which passes the first check and becomes 1.50 MB.
    /// Values under 1 KB stay in KB, so 512 bytes shows as 0.50 KB. N2 uses the current culture's
    /// separators.
    /// </summary>
    string DisplaySize(long sizeInBytes)
    {
      var sizeInKB = sizeInBytes / MultipleSize;
      var filesize = string.Format("{0:N2} KB", sizeInKB);
      if (sizeInKB >= MultipleSize)
      {
        var sizeInMB = sizeInKB / MultipleSize;
        filesize = string.Format("{0:N2} MB", sizeInMB);
      }
      if (sizeInKB >= MultipleSize * MultipleSize)
      {
        var sizeInGB = sizeInKB / MultipleSize / MultipleSize;
        filesize = string.Format("{0:N2} GB", sizeInGB);
      }
      return filesize;
    }

    public void SaveSessionLogs(string fileName, IList<ActionType> actionTypes, bool onlyErrors,
      bool isIncomplete)
    {
      try
      {
        // Reads every matching event rather than one page, using the same filters as the paged
        // view.
        var sessionEvents = _dataAccess.GetAllSessionEvents(actionTypes, onlyErrors, isIncomplete);

        using (var exportFile = new StreamWriter(fileName))
        {
          // Write the header
          exportFile.WriteLine($"{SessionEventLocalizationConstants.ExportLogId},{SessionEventLocalizationConstants.ExportFileId}," +
                               $"{SessionEventLocalizationConstants.ExportActionType},{SessionEventLocalizationConstants.ExportFileName}," +
                               $"{SessionEventLocalizationConstants.ExportFilePath},{SessionEventLocalizationConstants.ExportFileSize}," +
                               $"{SessionEventLocalizationConstants.ExportInitiatedDateTime},{SessionEventLocalizationConstants.ExportStartDateTime}," +
                               $"{SessionEventLocalizationConstants.ExportEndDateTime},{SessionEventLocalizationConstants.ExportMessage}," +
                               $"{SessionEventLocalizationConstants.ExportIsCancelled}");

          int entryCount = 0;
          foreach (var sessionEvent in sessionEvents)
          {
            // DateTime.MinValue marks an unset date and is exported as the not-available text.
            // Pending transfers show the pending label instead of a start time.
            var creationDate = (sessionEvent.CreationDate == DateTime.MinValue) ? SessionEventLocalizationConstants.ExportNotAvailable :
              $"{sessionEvent.CreationDate.ToShortDateString()} {sessionEvent.CreationDate:HH:mm:ss}";
            var startTime = sessionEvent.IsPendingTransfer ? SessionEventLocalizationConstants.ExportPendingTransfer :
              $"{sessionEvent.StartTime.ToShortDateString()} {sessionEvent.StartTime:HH:mm:ss}";
            var endTime = (sessionEvent.EndTime == DateTime.MinValue) ? SessionEventLocalizationConstants.ExportNotAvailable :
              $"{sessionEvent.EndTime.ToShortDateString()} {sessionEvent.EndTime:HH:mm:ss}";

            var errorMessage = string.IsNullOrEmpty(sessionEvent.ErrorMessage) ? string.Empty :
              StringToCSVCell(sessionEvent.ErrorMessage);

            // Folders get an empty size cell. File sizes go through CSV quoting because N2 output
            // can contain the culture's group separator, such as a comma.
            var fileSize = sessionEvent.IsFolder ? string.Empty :
              StringToCSVCell(DisplaySize(sessionEvent.SizeInBytes));

            var isCancelled = sessionEvent.Cancelled ? SessionEventLocalizationConstants.ExportIsCancelledYes :
              SessionEventLocalizationConstants.ExportIdCancelledNo;

            // Write the session event
            exportFile.WriteLine(
              $"{sessionEvent.Id},{sessionEvent.FileId},{SessionEventLocalizationConstants.actionTypeDictionary[sessionEvent.ActionType]}," +
              $"{StringToCSVCell(sessionEvent.FileName ?? string.Empty)},{StringToCSVCell(sessionEvent.FilePath ?? string.Empty)},{fileSize},{creationDate},{startTime},{endTime},{errorMessage},{isCancelled}");

            // Avoid memory buildup
            if (entryCount % 10 == 0)
              exportFile.Flush();
            entryCount++;
          }
        }
      }
      catch (IOException e)
      {
        // I/O problems are logged at Information level and shown with the system message. Any
        // other exception is logged as an error and shown as a generic failure text.
        Log.Information(e, "Error when trying to export session logs.");
        // Show a more detailed message for a recurrent error
        if (e.HResult == UsedByOtherProcessErrorCode)
        {
          var errorMessage = e.Message + Environment.NewLine + Resources.SolveFileInUse;
          _eventAggregator.PublishOnUIThread(new ErrorMessage(errorMessage));
        }
        else
        {
          _eventAggregator.PublishOnUIThread(new ErrorMessage(e.Message));
        }
      }
      catch (Exception e)
      {
        Log.Error(e, "Error when trying to export session logs.");
        _eventAggregator.PublishOnUIThread(new ErrorMessage(Resources.FailedSessionExport));
      }
    }

    public void ClearSessionEvents()
    {
      _dataAccess.Clear();
    }

    protected override void DoServiceWork()
    {
      // Publishing both messages and then clearing the flag gives one notification per tick,
      // however many events were pushed since the last tick.
      if (_eventPushedTrigger)
      {
        // Notify the update
        _eventAggregator.PublishOnUIThread(new SessionLogChangedMessage());
        _eventAggregator.PublishOnUIThread(new RequestShareInfoMessage());
        _eventPushedTrigger = false;
      }

      _workerTicks++;
      // With the 3-second interval this fires every 14400 ticks. Resetting the counter makes the
      // next purge wait another full interval, and the same two messages make the UI reload
      // because entries may have been removed.
      if (_workerTicks * RefreshNotificationInterval >= ExpiredLogsClearInterval)
      {
        _workerTicks = 0;
        _dataAccess.ClearExpiredSessionLogs();
        // Notify the total log interval update
        _eventAggregator.PublishOnUIThread(new SessionLogChangedMessage());
        _eventAggregator.PublishOnUIThread(new RequestShareInfoMessage());
      }
    }

    /// <summary>
    /// Routes the interface's Stop to the inherited worker Stop.
    /// </summary>
    void ISessionEventManager.Stop()
    {
      Stop();
    }
  }
}
