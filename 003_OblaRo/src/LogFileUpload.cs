/*
 * Builds log message strings for one file upload at a time. A single lazily created instance keeps
 * state between calls: the current journal event, its total size, the upload URL, the id of the
 * last announced transmission and two positions that callers set. Initialize must run before any
 * message method, because every message reads the stored event and would fail on a null event.
 * UploadStarts returns text only once per transmit id. The progress, success, pause and error
 * methods just format text from the stored state. Nothing here writes to a log, so callers decide
 * what to do with the returned strings.
 */
using System;
using System.Net;

namespace OblaRo
{
    public class LogFileUpload
    {
        /// <summary>
        /// Created on first access to Instance and then reused, so every caller shares the same
        /// stored event and positions.
        /// </summary>
        private static LogFileUpload instance;
        private Common.VirtualFile vf;
        private FileJournalEvent fileJournalEvent;
        private long totalSize;
        /// <summary>
        /// Holds the TransmitId last announced by UploadStarts. Initialize does not set it. It only
        /// compares against it.
        /// </summary>
        public string transmitID = "";
        public string uploadUrl = "";
        /// <summary>
        /// These two positions are public fields that callers assign. This class only reads them to
        /// print them: lastPosition in the bad-range message, and goToPosition in the start,
        /// web-exception, other-exception and null-name messages.
        /// </summary>
        public long lastPosition;
        public long goToPosition;
        private LogFileUpload()
        {
        }

        public static LogFileUpload Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new LogFileUpload();
                }
                return instance;
            }
        }

        /// <summary>
        /// The stored state is replaced only when the event's TransmitId differs from the last
        /// announced one. After UploadStarts has run for id "A", another Initialize with an "A"
        /// event keeps the old event, size and URL. Before UploadStarts runs, each call with a new
        /// id overwrites the previous one.
        /// </summary>
        public void Initialize(Common.ManagedShare newManagedShare, FileJournalEvent newFileJournalEvent,
            string NewUploadUrl)
        {
            if (this.transmitID != newFileJournalEvent.TransmitId)
            {
                this.fileJournalEvent = newFileJournalEvent;
                // EndOfFile becomes the "of" total shown in each UploadOneJunk progress line.
                totalSize = newFileJournalEvent.RfVirtualFile.EndOfFile;
                uploadUrl = NewUploadUrl;
            }
        }
        /// <summary>
        /// The first call for a transmission records its id and returns the start text. Later calls
        /// for the same id return null, so the caller can log only non-null results and get one
        /// start line per upload. goToPosition should be set before this call, because its value at
        /// that moment is printed.
        /// </summary>
        public string UploadStarts()
        {
            if (this.transmitID != this.fileJournalEvent.TransmitId)
            {
                this.transmitID = this.fileJournalEvent.TransmitId;

                var msg = $"File: {fileJournalEvent.RfVirtualFile.PublicName} - " +
                          $"Upload starts" + Environment.NewLine +
                          $"from Position: {goToPosition} " +
                          $"Id: {this.fileJournalEvent.RfVirtualFile.InternalName} , " +
                          $"UploadName: {this.fileJournalEvent.RfVirtualFile.UploadName}";
                return msg;
            }

            return null;
        }

        public string UploadingFromOldPart(string uploadFilename)
        {
            var msg = $"File:'{fileJournalEvent.RfVirtualFile.PublicName}' - " +
                    $"Uploading from old path: {uploadFilename} " +
                    $"- Id: {this.fileJournalEvent.RfVirtualFile.InternalName}";
            
            return msg;
        }

        /// <summary>
        /// totalRead and totalSize go through Helper.FormatBytes. uploadSpeed is printed as passed,
        /// with a "kb/s" label and no conversion here.
        /// </summary>
        public string UploadOneJunk(long totalRead,long uploadSpeed)
        {
            var msg = $"File:'{fileJournalEvent.RfVirtualFile.PublicName}' - " +
                      $"Uploading junk ok, " +
                      $"uploaded: {Helper.FormatBytes(totalRead)} " +
                      $"of: {Helper.FormatBytes(totalSize)} , " +
                      $"UploadSpeed {uploadSpeed} kb/s ";
            
            return msg;

        }
        public string UploadSuccess(long uploadSpeed)
        {
            {
                var msg = $"File:'{fileJournalEvent.RfVirtualFile.PublicName}' - " +
                          $"Uploading succes " +
                          $"UploadSpeed(last junk) : {uploadSpeed} kb/sec " +
                          $"Id: {this.fileJournalEvent.RfVirtualFile.InternalName} , " +
                          $"UploadName: {this.fileJournalEvent.RfVirtualFile.UploadName} , ";
                return msg;
            }
        }

        public string UploadPaused(long totalRead)
        {
            var msg = $"File: '{fileJournalEvent.RfVirtualFile.PublicName}' - " +
                      $"Uploading paused: " +
                      $"uploaded before pause: {Helper.FormatBytes(totalRead)} " +
                      $"UploadName: {this.fileJournalEvent.RfVirtualFile.UploadName}";
            return msg;

        }
        /// <summary>
        /// Picks a text and a code from errorType and returns them as code, then a space, then the
        /// text. An unmatched type leaves both empty, so the result is a single space. e and
        /// response are optional and only interpolated, so a null renders as empty text.
        /// </summary>
        public string GetErrorMessage(LogUploadErrorType errorType, Exception e = null, HttpWebResponse response = null)
        {
            var msg = "";
            var id = "";
            switch (errorType)
            {
                case LogUploadErrorType.ResponseNotSuccess:
                   msg = $"File:'{fileJournalEvent.RfVirtualFile.PublicName}' - " +
                              $"Upload Failed " +
                              $"UploadName: {fileJournalEvent.RfVirtualFile.UploadName} " +
                              $"Response:  {response}";
                    id = "UPL001";
                    break;
                case LogUploadErrorType.BadRangeError:
                      msg= $"File:'{ fileJournalEvent.RfVirtualFile.PublicName}' - " +
                                $"Upload BadRange, upload starts agian, from position :{lastPosition}";
                    id = "UPL002";
                    break;
                case LogUploadErrorType.MissingCreateEvent:
                    msg = $"File:'{fileJournalEvent.RfVirtualFile.PublicName}' - " +  $"Upload MissingCreateEvent {e} "
                              + Environment.NewLine + $"Uploadame {fileJournalEvent.RfVirtualFile.UploadName}";
                    id = "UPL003";
                    break;
                case LogUploadErrorType.BadRequest:
                    msg = $"File:'{fileJournalEvent.RfVirtualFile.PublicName}' - " + $"Upload BadRequest Uploadame {fileJournalEvent.RfVirtualFile.UploadName} "
                              + Environment.NewLine + $"{e} "
                              + Environment.NewLine + $"Reponse: {response}" + Environment.NewLine;
                    id = "UPL004";
                    break;
                // EntityNotFound and NotWebException both use UPL006, and the two WrongRange cases
                // both use UPL008. The code alone therefore does not tell these cases apart; the
                // text does.
                case LogUploadErrorType.EntityNotFound:
                    msg = $"File:'{fileJournalEvent.RfVirtualFile.PublicName}' - " +  
                               "upload url not found on the server " + Environment.NewLine +
                               "so may file uploaded on the server, but last request successful items not received.  Response: "
                               + Environment.NewLine + $" {response}";
                    id = "UPL006";
                    break;
                // The event is concatenated directly, so its ToString output is what appears in
                // the message.
                case LogUploadErrorType.WebException:
                    msg = $"File:'{fileJournalEvent.RfVirtualFile.PublicName}' - " +
                              $"Uploadame {fileJournalEvent.RfVirtualFile.UploadName} " + Environment.NewLine +
                              $"Upload WebException  {e} " + Environment.NewLine +
                              $"Response  {response} " + Environment.NewLine +
                              "fileJournalEvent " + fileJournalEvent + Environment.NewLine +
                              "uploadUrl: " + uploadUrl + Environment.NewLine +
                              "goToPosition: " + goToPosition;
                    id = "UPL005";
                    break;
                case LogUploadErrorType.NotWebException:
                    msg = $"File:'{fileJournalEvent.RfVirtualFile.PublicName}' - " +
                              $"Uploadame: {fileJournalEvent.RfVirtualFile.UploadName} " + Environment.NewLine +
                              $"Exception:  {e} " + Environment.NewLine +
                              "fileJournalEvent: " + fileJournalEvent + Environment.NewLine +
                              "uploadUrl: " + uploadUrl + Environment.NewLine +
                              "goToPosition: " + goToPosition;
                    id = "UPL006";
                    break;
                case LogUploadErrorType.UploadNameIsNull:
                    msg = $"File:'{fileJournalEvent.RfVirtualFile.PublicName}' - " + Environment.NewLine + 
                              "Upload Failed UploadName Is Null:" + Environment.NewLine +
                              "fileJournalEvent: " + fileJournalEvent + Environment.NewLine +
                              "goToPosition: " + goToPosition;
                    id = "UPL007";
                    break; 
                case LogUploadErrorType.WrongRange:
                    msg = $"File:'{fileJournalEvent.RfVirtualFile.PublicName}' - " +
                          $"Upload WrongRange, upload starts agian with new request, set upload url to null";
                    id = "UPL008";
                    break;
                case LogUploadErrorType.WrongRange2:
                    msg = $"File:'{fileJournalEvent.RfVirtualFile.PublicName}' - " +
                          $"Upload WrongRange, upload starts agian, upload url was null";
                    id = "UPL008";
                    break;
                default:
                    break;
            }
            return id + " " + msg;
        }
    }
}
