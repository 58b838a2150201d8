/*
 * Sends a local file journal event to the file cache API. For adds and updates that have content,
 * it streams the cached file to an upload URL, one chunk per PUT request with a Content-Range
 * header. Each chunk the server answers with 202 Accepted, and each pause, leads to a recursive
 * call that starts where the last one stopped. The fields blnPauseUpload, blnPauseLog,
 * lastProcentToBar and uploadFilenameTmp hold pause and progress state: PauseOrContinueUpload sets
 * them and the upload loop reads them. Server codes such as bad range, missing create event and
 * entity not found decide whether the upload resumes, hands the reply back or throws. Lock result
 * enums and Windows interop structs are declared alongside.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Timers;
using System.Windows;
using ApiInterface;
using callback.CBFSConnect;
using Common;
using Common.Events;
using Common.Events.Messages;
using DataAccess.Interfaces;
using DataAccess.Models;
using Foundation;
using Foundation.Logging;
using GatewayConnect;
using Newtonsoft.Json;
using RestSharp;
using OblaRo.DeviceId;
using OblaRo.Tracing;
using ByteSize = ByteSizeLib.ByteSize;

namespace OblaRo
{
    /// <summary>
    /// Methods and class to handle NAPI uploading files
    /// </summary>
    public partial class GarleVo : IGarleVoEx
    {
        #region Upload file

        /// <summary>
        /// Turns a journal event into an API call. For adds and updates it first checks the cached
        /// file on disk. A stored upload URL makes it resume sending bytes at once. Otherwise it
        /// picks the HTTP method and path from the event type and executes the request. From there
        /// it either starts the byte upload, returns the parsed reply, or maps a failed status to a
        /// FileUploadDto. Returns null when the cached file is in neither folder.
        /// </summary>
        private FileUploadDto SendFileJournalEventNewApi(FileJournalEvent fileJournalEvent, ManagedShare managedShare)
        {
            using (CoreTrace.TraceSendFileJournal(fileJournalEvent, managedShare))
            {
                UploadFileDto content;
                FileUploadDto responseContent;
                string s = "";

                InternalNameCheck(fileJournalEvent.RfVirtualFile, fileJournalEvent.ClientJournalEventType);
                // The mapped type, not the raw ClientJournalEventType, picks the HTTP method and
                // decides whether the file on disk is checked. The irrelevant add/update check
                // further down still tests the raw type.
                var eventType = FileServiceEventType(fileJournalEvent.ClientJournalEventType);

                if ((eventType == ClientJournalEventType.LocalAdd) || (eventType == ClientJournalEventType.LocalUpdate))
                {
                    if (!string.IsNullOrEmpty(fileJournalEvent.RfVirtualFile.UploadName))
                    {
                        // The configured FilePath is tried first, and TempFilePath only if the
                        // file is not there.
                        var FilePath = Path.Combine(_configurationManager.Configuration.FilePath, fileJournalEvent.RfVirtualFile.UploadName);

                        if (!File.Exists(FilePath))
                        {
                            //OLD UPLOAD, LEFT HERE DUE DELAYED REMOVE !!
                            FilePath = Path.Combine(_configurationManager.Configuration.TempFilePath,
                                fileJournalEvent.RfVirtualFile.UploadName);
                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug,
                                $"NAPI Uploading from old path: {fileJournalEvent.RfVirtualFile.PublicName} - Id: {fileJournalEvent.RfVirtualFile.InternalName}");
                        }

                        // When the file is in neither folder, the share's transmit id, counter and
                        // timeout are cleared and the share and filesystem are flagged as changed.
                        // No request is made and the caller gets null.
                        if (!File.Exists(FilePath))
                        {
                            managedShare.TransmitId = null;
                            managedShare.TransmitCounter = 0;
                            managedShare.TransmitTimeout = DateTime.MinValue;
                            managedShare.ShareChanged = true;
                            FilesystemChanged = true;

                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Warning, "SendFileJournalEventNewApi: NAPI Transmit is on the share,  but can find file in Dtmp folder");
                            return null;
                        }

                        FileInfo fileInfo = new FileInfo(FilePath);

                        // The on-disk length wins. For example, a cached file of 5000 bytes with a
                        // virtual EndOfFile of 4096 sets EndOfFile to 5000, and the isLargeCreate
                        // test below then uses that size.
                        if (fileInfo.Length != fileJournalEvent.RfVirtualFile.EndOfFile)
                        {
                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Warning, $"SendFileJournalEventNewApi NAPI EOF ajusted 2, file is: {fileInfo.Length} and V-EOF is: {fileJournalEvent.RfVirtualFile.EndOfFile} Uploadname: {FilePath}");
                            fileJournalEvent.RfVirtualFile.EndOfFile = fileInfo.Length;
                        }

                    }

                }


                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug,
                    $"SendFileJournalEventNewApi Transmit: {fileJournalEvent.RfVirtualFile.PublicName} - JournalType: {fileJournalEvent.ClientJournalEventType}");



                // A stored UploadUrl means the create request already returned a target, so the
                // bytes go straight to it and no API request is built.
                if (!string.IsNullOrEmpty(fileJournalEvent.UploadUrl))
                {
                    responseContent = FileUploadNewApi(fileJournalEvent, fileJournalEvent.UploadUrl, managedShare);
                    return responseContent;
                }
                // The base URL is FileCacheUrl followed by the user domain's URL from the share's
                // gateway connector.
                string requestUrl = $"{FileCacheUrl}{(managedShare.GatewayConnector as GatewayConnector).UserDomain.Domain.Url}";

                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug,$"SendFileJournalEventNewApi RequestUrl: {requestUrl}");

                Method method;
                string endPointPath;
                // LocalAdd sends POST to the files collection, LocalDelete sends DELETE on the
                // file, and every other mapped type sends PUT on the file.
                switch (eventType)
                {
                    case ClientJournalEventType.LocalAdd:
                        method = Method.POST;
                        endPointPath = "api/shares/{shareId}/files/";
                        break;
                    case ClientJournalEventType.LocalDelete:
                        method = Method.DELETE;
                        endPointPath = "api/shares/{shareId}/files/{internalName}/";
                        break;
                    default:
                        method = Method.PUT;
                        endPointPath = "api/shares/{shareId}/files/{internalName}/";
                        break;
                }

                // For irrelevant adds and updates on one fixed domain URL, nothing is sent and a
                // reply carrying the OneFileLockHack code is returned at once.
                if (fileJournalEvent.ClientJournalEventType == ClientJournalEventType.LocalIrrelevantAdd || fileJournalEvent.ClientJournalEventType == ClientJournalEventType.LocalIrrelevantUpdate)
                {
                    if ((managedShare?.GatewayConnector as GatewayConnector).UserDomain.Domain.Url.Equals("legacy-domain.example"))
                    {
                        return new FileUploadDto { Code = FileResponseCode.OneFileLockHack };
                    }
                }

                ShareLog.AddMessage(managedShare.AliasName,LogSeverity.Info, "NAPI Connecting to NEW API: " + endPointPath);

                RestRequest request = new RestRequest(endPointPath, method);
                request.AddUrlSegment("shareId", string.IsNullOrEmpty(s) ? managedShare.ShareId : s);
                request.AddUrlSegment("internalName", fileJournalEvent.RfVirtualFile.InternalName);
                // The device id is written onto the event before the event is passed to Execute
                // with the request.
                fileJournalEvent.DeviceId = _deviceIdProvider.GetDeviceId();

                IRestResponse<FileUploadDto> response = _fileCacheApiClient.Execute<FileUploadDto>(requestUrl, request, fileJournalEvent);
                // Adds and updates with at least one byte get an upload URL back and then send
                // their content. Empty files and all other events end with the API reply alone.
                bool isLargeCreate = fileJournalEvent.RfVirtualFile.EndOfFile > 0 && (eventType == ClientJournalEventType.LocalAdd ||
                                                                                      eventType == ClientJournalEventType.LocalUpdate);
                // A transport error is rethrown to the caller before the status is looked at.
                if (response.ErrorException != null)
                {
                    throw response.ErrorException;
                }

                if (response.IsSuccessful() == true)
                {
                    if (isLargeCreate == true)
                    {
                        // For content uploads the reply is read as UploadFileDto. Its Data.Url is
                        // stored on the first local journal before the upload starts, so a later
                        // call can resume through the UploadUrl branch above.
                        content = JsonConvert.DeserializeObject<UploadFileDto>(response.Content);
                        // managed share is saving jornals, not new api events to be more compatible with old upload api
                        managedShare.LocalClientJournals[0].UploadUrl = content.Data.Url;
                        responseContent = FileUploadNewApi(fileJournalEvent, content.Data.Url, managedShare);
                        return responseContent;
                    }
                    else
                    {
                        // Events without content are logged as finished in the session log right
                        // away.
                        LogSessionUploadEnd(fileJournalEvent.RfVirtualFile, fileJournalEvent.ClientJournalEventType);
                        responseContent = JsonConvert.DeserializeObject<FileUploadDto>(response.Content);
                        return responseContent;
                    }

                }

                // The failure details are built and logged inside a try, so a problem while
                // formatting them is logged and does not stop the status handling below.
                try
                {
                    var strings = Environment.NewLine + "";
                    strings += "path - " + endPointPath + Environment.NewLine;
                    strings += "shareId - " + (string.IsNullOrEmpty(s) ? managedShare.ShareId : s) +
                               Environment.NewLine;
                    strings += "internalName - " + fileJournalEvent.RfVirtualFile.InternalName;
                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Info,
                        "response not " + " successful : " + strings);

                    var sss = Environment.NewLine + "";
                    sss = sss + "StatusCode - " + response.StatusCode +
                          Environment.NewLine;
                    sss = sss + "Content - " + response.Content + Environment.NewLine;
                    sss = sss + "ResponseUri - " + response.ResponseUri;
                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Info,
                        "response not " + " successful, restResponse: " + sss);
                }
                catch (Exception e)
                {
                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Info,
                        "can't write response and path : " + e);
                }

                responseContent = new FileUploadDto();
                // 403 and 401 both become DeniedAccess without reading the body. Any other status
                // has its body parsed as FileUploadDto, so the server's own code and message reach
                // the caller.
                switch (response.StatusCode)
                {
                    case System.Net.HttpStatusCode.Forbidden:
                        CoreTrace.TraceLegacyMessage(null, "SendFileJournalEventNewApi", "Forbidden DeniedAccess", LegacyTraceSeverity.Ts_5);
                        responseContent.Code = FileResponseCode.DeniedAccess;
                        break;
                    case System.Net.HttpStatusCode.Unauthorized:
                        CoreTrace.TraceLegacyMessage(null, "SendFileJournalEventNewApi", "Unauthorized DeniedAccess", LegacyTraceSeverity.Ts_5);
                        responseContent.Code = FileResponseCode.DeniedAccess;
                        break;
                    default:
                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Info,
                        "status code : " + response.StatusCode);
                        responseContent = JsonConvert.DeserializeObject<FileUploadDto>(response.Content);
                        break;
                }

                return responseContent;
            }
        }


        /// <summary>
        /// Uploads one chunk of the cached file, from goToPosition up to the chunk end, as a PUT to
        /// uploadUrl. If the server answers 202 Accepted, or the user paused, it calls itself again
        /// from the byte where reading stopped, opening the file and building a new request each
        /// time. A final success reply is parsed and returned. A non-success reply that raised no
        /// exception returns null. Web errors are turned into a resume, a returned server reply, or
        /// a rethrow.
        /// </summary>
        private FileUploadDto FileUploadNewApi(FileJournalEvent fileJournalEvent, string uploadUrl,ManagedShare managedShare, long goToPosition = 0)
        {
            bool isPartlyUpload = false;
            string range = "";
            long realUploadSpeedInKbs = 0;
            //What we actually have on disk, mabye not same as localjournal EoF
            long actualLength = 0;
            //What we got from server, how far are we localy
            long totalRead = 0;

            //how far we are with uploading ( so we dont update the bar every 102400 loop
            int lastPercentShown = 0;

            //How far have if reached before we ask for more
            double ChunkSizeInBytes = ByteSize.FromMegaBytes(_skinningLabels.UploadChunkSizeMb).Bytes;
            // content stays null unless the last response has a success status.
            FileUploadDto content = null;

            // The logger is one shared instance and Initialize is called on every chunk. Its
            // goToPosition keeps this call's start offset so that upload speed counts only the
            // bytes this call sent.
            LogFileUpload logger = LogFileUpload.Instance;

            try
            {
                logger.Initialize(managedShare, fileJournalEvent, uploadUrl);
                logger.goToPosition = goToPosition;

                // PauseOrContinueUpload reads this name for its toast.
                uploadFilenameTmp = fileJournalEvent.RfVirtualFile.PublicName;

                // A missing UploadName is thrown as a plain Exception, which the general catch
                // below logs, reports to the session log and rethrows.
                if (string.IsNullOrEmpty(fileJournalEvent.RfVirtualFile.UploadName))
                {
                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Unexpected, logger.GetErrorMessage(LogUploadErrorType.UploadNameIsNull));
                    throw new Exception();
                }

                var FilePath = Path.Combine(_configurationManager.Configuration.FilePath, fileJournalEvent.RfVirtualFile.UploadName);

                if (!File.Exists(FilePath))
                {
                    //OLD UPLOAD, LEFT HERE DUE DELAYED REMOVE !!
                    FilePath = Path.Combine(_configurationManager.Configuration.TempFilePath, fileJournalEvent.RfVirtualFile.UploadName);
                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, logger.UploadingFromOldPart(FilePath));

                }
               

                if (logger.UploadStarts() != null)
                {
                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, logger.UploadStarts());

                }

                using (FileStream fileStream = File.OpenRead(FilePath))
                {
                    Log.LogInfo($"^^^^^^^^^ Actual stream length for cached file that is going to be uploaded in the next few lines: {fileStream.Length}");

                    // totalRead holds an absolute file offset, not the count of bytes sent in this
                    // call, so that progress and the chunk end test both work from the file start.
                    fileStream.Position = goToPosition;

                    actualLength = fileStream.Length;
                    totalRead = goToPosition;

                    HttpWebRequest wc = (HttpWebRequest)WebRequest.Create(uploadUrl);

                  
                    // chunkEndPoint is an exclusive end. With a chunk size of 1000, a start of
                    // 2000 and a file of 2500 bytes, the end is clamped to 2500 and the header
                    // reads "bytes 2000-2499/2500".
                    double chunkEndPoint = goToPosition + ChunkSizeInBytes;

                    if (chunkEndPoint > actualLength)
                    {
                        chunkEndPoint = actualLength;
                    }

                    range = string.Format("bytes {0}-{1}/{2}", goToPosition, chunkEndPoint - 1, actualLength);

                    wc.Headers.Add("Content-Range", range);
                    // With buffering off and chunked transfer on, the body is streamed to the
                    // socket rather than held in memory.
                    wc.AllowWriteStreamBuffering = false;
                    wc.AllowReadStreamBuffering = false;
                    wc.Method = "PUT";
                    wc.SendChunked = true;
                    wc.KeepAlive = false;
                    // The timeout is 120 seconds by default. For files over 3 GB, the last chunk
                    // (the one whose end reaches the file length) gets 40 seconds per whole GB of
                    // the total size. A 5.5 GB file truncates to 5 and gets 200000 ms.
                    wc.Timeout = 120 * 1000;
                    if (actualLength > ByteSize.FromGigaBytes(3).Bytes && fileStream.Position + ChunkSizeInBytes >= fileStream.Length)
                    {
                        wc.Timeout = (int)(actualLength/ByteSize.FromGigaBytes(1).Bytes) * 40 * 1000;
                    }

                    //To get uploadSpeed
                    Stopwatch stopwatchUpload = new Stopwatch();
                    stopwatchUpload.Start();

                  
                    // Getting the request stream is run through RetryHelper, so a failed connect
                    // can be retried before any bytes are read.
                    using (var requestStream = RetryHelper.Execute(() => wc.GetRequestStream()))
                    {
                        byte[] buffer = new byte[102400];
                        int length = 0;

                        // Reads up to 100 KB at a time, never past the chunk end. The progress bar
                        // is only updated when the whole percent value changes.
                        while ((length = fileStream.Read(buffer, 0, (int)Math.Min(buffer.Length, (long)chunkEndPoint - totalRead))) > 0)
                        {
                            requestStream.Write(buffer, 0, length);
                            totalRead = totalRead + length;

                            // Percent is of the whole file, floored. For example, 2500 of 10000
                            // bytes gives 25. The UI is updated only when this whole number
                            // changes.
                            int percent = totalRead == 0 ? 0 : (int)Math.Floor(((double)totalRead / (double)actualLength) * 100);

                            if (percent != lastPercentShown)
                            {
                                lastPercentShown = percent;
                                // lastProcentToBar is kept so PauseOrContinueUpload can show the
                                // current percent.
                                lastProcentToBar = lastPercentShown;

                                SetBarMovingToUi(totalRead, lastPercentShown, managedShare, fileJournalEvent.RfVirtualFile.PublicName);
                            }

                            // On a first call (start 0) for a file over 3 MB, the loop ends after
                            // one buffer of at most 102400 bytes. The server's response then
                            // decides whether the next call continues from fileStream.Position.
                            if (goToPosition == 0)
                            {
                                if (actualLength > ByteSize.FromMegaBytes(3).Bytes)
                                    break;
                            }

                            if (totalRead >= chunkEndPoint)
                            {
                                break;
                            }

                            // A pause stops reading at once and resets the stopwatch. The response
                            // is still fetched below before the wait begins.
                            if (blnPauseUpload == true)
                            {
                                SetBarMovingToUi(totalRead, lastPercentShown, managedShare, fileJournalEvent.RfVirtualFile.PublicName);
                                isPartlyUpload = true;
                                stopwatchUpload.Reset();
                                break;
                            }
                        }
                        // The stream position becomes the start of the next recursive call.
                        goToPosition = fileStream.Position;
                        stopwatchUpload.Stop();
                    }


                    // GetResponse throws WebException for error statuses, which the first catch
                    // below handles.
                    using (var responseServer = (HttpWebResponse)wc.GetResponse())
                    {
                        if (isPartlyUpload == true)
                        {
                            // Waits in 100 ms steps until PauseOrContinueUpload clears the flag.
                            // blnPauseLog lets the paused message be logged once per pause.
                            while (blnPauseUpload == true)
                            {
                                if (blnPauseUpload == true && blnPauseLog == false)
                                {
                                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, logger.UploadPaused(totalRead));
                                    blnPauseLog = true;
                                }
                                Helper.DelayForMiliseconds(100);
                            }
                            blnPauseLog = false;
                            responseServer.Dispose();
                            // The upload continues in a new call, with a new request, from where
                            // reading stopped.
                            var uploadFileDto = FileUploadNewApi(fileJournalEvent, uploadUrl, managedShare, goToPosition);
                            return uploadFileDto;
                        }


                        // 202 means the server expects more bytes. The speed of this chunk is
                        // logged and the next chunk starts from goToPosition.
                        if (responseServer.StatusCode == HttpStatusCode.Accepted)
                        {
                            realUploadSpeedInKbs = GetUploadSpeed(goToPosition - logger.goToPosition, stopwatchUpload);
                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, logger.UploadOneJunk(totalRead, realUploadSpeedInKbs));
                            responseServer.Dispose();
                            var uploadFileDto = FileUploadNewApi(fileJournalEvent, uploadUrl, managedShare, goToPosition);
                            return uploadFileDto;
                        }

                        // Any other 2xx is the final answer. Its body is parsed, the session log
                        // entry is ended and the bar is set to 100.
                        if (responseServer.StatusCode.IsSuccessStatusCode())
                        {
                            using (var Stream = responseServer.GetResponseStream())
                            {
                                string content1 = ReadStreamToEnd(Stream);
                                content = JsonConvert.DeserializeObject<FileUploadDto>(content1);
                            }

                            realUploadSpeedInKbs = GetUploadSpeed(goToPosition - logger.goToPosition, stopwatchUpload);
                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, logger.UploadSuccess(realUploadSpeedInKbs));

                            LogSessionUploadEnd(fileJournalEvent.RfVirtualFile, fileJournalEvent.ClientJournalEventType);
                            SetBarMovingToUi(totalRead, 100, managedShare, fileJournalEvent.RfVirtualFile.PublicName);
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                // The progress bar is reset to zero on every web error.
                SetBarMovingToUi(0, 0, managedShare, fileJournalEvent.RfVirtualFile.PublicName);

                // webEx.Response can be null when no HTTP reply arrived, so the body is read only
                // if there is a stream.
                var httpWebResponse = ((HttpWebResponse)webEx.Response);
                var stream = httpWebResponse?.GetResponseStream();
                string bodyContent = "";
                if (stream != null)
                {
                    bodyContent = ReadStreamToEnd(stream);

                    // Only 400 and 404 bodies are parsed for a server code. Codes not listed in
                    // the switch fall through to the BadRequest log and then the general rethrow.
                    if (httpWebResponse.StatusCode == HttpStatusCode.BadRequest ||
                        httpWebResponse.StatusCode == HttpStatusCode.NotFound)
                    {
                        var fileUploadDto = JsonConvert.DeserializeObject<FileUploadDto>(bodyContent);



                        switch (fileUploadDto.Code)
                        {
                            case FileResponseCode.BadRange:

                                //Upload from current position given from Server

                                if (fileUploadDto.Data.CurrentPosition != null)
                                {
                                    // BadRange carrying a position other than the file's EndOfFile
                                    // resumes from the server's offset. For example, a server
                                    // position of 4000 on a 9000-byte file restarts at byte 4000.
                                    // A null or equal position goes on to the throw below.
                                    totalRead = fileUploadDto.Data.CurrentPosition ?? 0;

                                    if (totalRead != fileJournalEvent.RfVirtualFile.EndOfFile)
                                    {
                                        logger.lastPosition = totalRead;

                                        LogShareDebug(logger.GetErrorMessage(LogUploadErrorType.BadRangeError), managedShare, false,
                                            LogEntryType.ErrorMessageBox, nameof(FileUploadNewApi));
                                        return FileUploadNewApi(fileJournalEvent, uploadUrl, managedShare, totalRead);
                                    }
                                }

                                // When a stored upload URL exists it is cleared, so the next send
                                // of this event starts over with a new create request. Both
                                // branches log and end the session entry, then throw
                                // FailedTalkingToApi.
                                if (!string.IsNullOrEmpty(managedShare.LocalClientJournals[0].UploadUrl))
                                {
                                    var eMessage = logger.GetErrorMessage(LogUploadErrorType.WrongRange, webEx, httpWebResponse);

                                    managedShare.LocalClientJournals[0].UploadUrl = null;

                                    LogShareDebug(eMessage, managedShare, false,
                                        LogEntryType.ErrorMessageException, nameof(FileUploadNewApi));
                                    LogSessionUploadEnd(fileJournalEvent.RfVirtualFile, fileJournalEvent.ClientJournalEventType, eMessage);
                                }
                                else
                                {
                                    var eMessage = logger.GetErrorMessage(LogUploadErrorType.WrongRange2, webEx, httpWebResponse);

                                    LogShareDebug(eMessage, managedShare, false,
                                        LogEntryType.ErrorMessageException, nameof(FileUploadNewApi));
                                    LogSessionUploadEnd(fileJournalEvent.RfVirtualFile, fileJournalEvent.ClientJournalEventType, eMessage);
                                }
                                throw new FailedTalkingToApi();
                            case FileResponseCode.MissingCreateEvent:
                                var eMissingCreate = logger.GetErrorMessage(LogUploadErrorType.MissingCreateEvent, webEx);

                                LogShareDebug(eMissingCreate, managedShare, false,
                                    LogEntryType.ErrorMessageException, nameof(FileUploadNewApi));
                                LogSessionUploadEnd(fileJournalEvent.RfVirtualFile, fileJournalEvent.ClientJournalEventType, eMissingCreate);
                                //UploadUrl is given at this error, need to return it
                                return fileUploadDto;
                            case FileResponseCode.EntityNotFound:
                                var eMessage1 = logger.GetErrorMessage(LogUploadErrorType.EntityNotFound, webEx, httpWebResponse);

                                // The stored upload URL is dropped so it is not reused. The
                                // server's reply is handed back to the caller.
                                managedShare.LocalClientJournals[0].UploadUrl = null;

                                LogShareDebug(eMessage1, managedShare, false,
                                    LogEntryType.ErrorMessageException, nameof(FileUploadNewApi));
                                LogSessionUploadEnd(fileJournalEvent.RfVirtualFile, fileJournalEvent.ClientJournalEventType, eMessage1);
                                return fileUploadDto;
                        }

                        // These are also logged as a web exception below before the rethrow.
                        var eBadRequest = logger.GetErrorMessage(LogUploadErrorType.BadRequest, webEx, httpWebResponse);

                        LogShareDebug(eBadRequest, managedShare, false,
                                        LogEntryType.ErrorMessageException, nameof(FileUploadNewApi));
                        LogSessionUploadEnd(fileJournalEvent.RfVirtualFile, fileJournalEvent.ClientJournalEventType, eBadRequest);
                    }
                }
                var eWebEx = logger.GetErrorMessage(LogUploadErrorType.WebException, webEx, httpWebResponse);

                LogShareDebug(eWebEx, managedShare, true,
                                    LogEntryType.ErrorMessageException, nameof(FileUploadNewApi));

                LogSessionUploadEnd(fileJournalEvent.RfVirtualFile, fileJournalEvent.ClientJournalEventType, eWebEx);



                // Every web error not returned above reaches the caller.
                throw webEx;

            }
            catch (Exception e)
            {
                // Exceptions thrown inside the WebException catch, such as FailedTalkingToApi, do
                // not enter this catch, because sibling catch clauses never handle each other's
                // throws. This catch gets all other errors: it resets the bar, logs, ends the
                // session entry and rethrows.
                SetBarMovingToUi(0, 0, managedShare, fileJournalEvent.RfVirtualFile.PublicName);

                LogShareDebug(logger.GetErrorMessage(LogUploadErrorType.NotWebException, e), managedShare, true,
                                    LogEntryType.ErrorMessageException, nameof(FileUploadNewApi));

                LogSessionUploadEnd(fileJournalEvent.RfVirtualFile, fileJournalEvent.ClientJournalEventType, logger.GetErrorMessage(LogUploadErrorType.NotWebException, e));

                throw e;
            }

            // Reached after a final success, with parsed content, or after a response that was
            // neither 202 nor a success status, with null.
            return content;
        }

        #endregion

        #region Sessionlog


        /// <summary>
        /// Pushes a finished entry stamped with EndTime. A null errorMessage marks success. The
        /// start variant below passes true as the second argument, and the other helpers in this
        /// region pass false.
        /// </summary>
        private void LogSessionUploadEnd(RfVirtualFile file, ClientJournalEventType clientJournalEventType, string errorMessage = null)
        {
            _sessionEventManager.PushSessionEvent(new SessionEvent
            {
                EndTime = DateTime.Now,
                FileId = file.InternalName,
                FileName = file.PublicName,
                FilePath = file.FolderPath,
                IsFolder = file.Attributes.HasFlag(FileAttributes.Directory),
                ActionType = MapActionTypeFromClientJournalEventType(clientJournalEventType, !(file.Attributes.HasFlag(FileAttributes.Directory)), false),
                SizeInBytes = file.EndOfFile,
                ErrorMessage = errorMessage
            }, false);
        }

        /// <summary>
        /// Pushes a started entry stamped with StartTime, with the same file fields as the end
        /// entry.
        /// </summary>
        private void LogSessionUploadStart(RfVirtualFile file, ClientJournalEventType clientJournalEventType)
        {
            _sessionEventManager.PushSessionEvent(new SessionEvent
            {
                StartTime = DateTime.Now,
                FileId = file.InternalName,
                FileName = file.PublicName,
                FilePath = file.FolderPath,
                ActionType = MapActionTypeFromClientJournalEventType(clientJournalEventType, !(file.Attributes.HasFlag(FileAttributes.Directory)), false),
                IsFolder = file.Attributes.HasFlag(FileAttributes.Directory),
                SizeInBytes = file.EndOfFile,
            }, true);
        }
  

        /// <summary>
        /// Any error while pushing is logged with the executing assembly's version and then
        /// swallowed. If the message contains "Open" and there is an inner exception, the inner
        /// message is logged too.
        /// </summary>
        private void LogPendingTransferSessionEvent(VirtualFile file, ClientJournalEventType clientJournalEvent)
        {
            try
            {
                _sessionEventManager.PushSessionEvent(new SessionEvent
                {
                    FileId = file.InternalName,
                    FileName = file.PublicName,
                    FilePath = file.FolderPath,
                    IsFolder = file.Attributes.HasFlag(FileAttributes.Directory),
                    ActionType = MapActionTypeFromClientJournalEventType(clientJournalEvent, !(file.Attributes.HasFlag(FileAttributes.Directory)), false),
                    SizeInBytes = file.EndOfFile,
                    IsPendingTransfer = true,
                    CreationDate = DateTime.Now,

                }, false);
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Failed to log pending transfer in the session log");
                if (ex.Message.Contains("Open") && ex.InnerException != null)
                    Log.LogInfo($"------ {ex.InnerException.Message} ------");
            }
        }

        /// <summary>
        /// Marks the transfer as cancelled, no longer pending and deleted, with an optional
        /// message.
        /// </summary>
        private void LogCancelPendingTransferSessionEvent(VirtualFile file, ClientJournalEventType clientJournalEvent, string message = null)
        {
            _sessionEventManager.PushSessionEvent(new SessionEvent
            {
                EndTime = DateTime.Now,
                FileId = file.InternalName,
                FileName = file.PublicName,
                FilePath = file.FolderPath,
                IsFolder = file.Attributes.HasFlag(FileAttributes.Directory),
                ActionType = MapActionTypeFromClientJournalEventType(clientJournalEvent, !(file.Attributes.HasFlag(FileAttributes.Directory)), false),
                SizeInBytes = file.EndOfFile,
                Message = message,
                Cancelled = true,
                IsPendingTransfer = false,
                IsDeleted = true
            }, false);
        }

        /// <summary>
        /// Downloads always map to DownloadFile. Otherwise the mapped journal type and the
        /// file/folder flag pick the action. For example, LocalMove on a folder gives
        /// LocalChangeFolder, a folder update gives NotKnow, and any unlisted type stays NotKnow.
        /// </summary>
        private DataAccess.Models.ActionType MapActionTypeFromClientJournalEventType(ClientJournalEventType clientJournalEventType, bool isFile, bool isDownload)
        {
            if (isDownload)
                return DataAccess.Models.ActionType.DownloadFile;

            var ret = DataAccess.Models.ActionType.NotKnow;
            switch (FileServiceEventType(clientJournalEventType))
            {
                case ClientJournalEventType.LocalAdd:
                    ret = isFile ? DataAccess.Models.ActionType.LocalAddFile : DataAccess.Models.ActionType.LocalAddFolder;
                    break;
                case ClientJournalEventType.LocalMove:
                    ret = isFile ? DataAccess.Models.ActionType.LocalMoveFile : DataAccess.Models.ActionType.LocalChangeFolder;
                    break;
                case ClientJournalEventType.LocalDelete:
                    ret = isFile ? DataAccess.Models.ActionType.LocalDeleteFile : DataAccess.Models.ActionType.LocalDeleteFolder;
                    break;
                case ClientJournalEventType.LocalUpdate:
                    ret = isFile ? DataAccess.Models.ActionType.LocalUpdateFile : DataAccess.Models.ActionType.NotKnow;
                    break;
            }
            return ret;
        }

        #endregion

        #region Helper Methods
        /// <summary>
        /// Kilobytes per second, from the byte count and the elapsed seconds. For example, 2048000
        /// bytes over 4 seconds gives 500.
        /// </summary>
        private long GetUploadSpeed(long totalRead, Stopwatch stopwatch)
        {
            double speed2 = stopwatch.Elapsed.TotalSeconds;

            long realUploadSpeedInKbs = (long)((totalRead / 1024.00) / speed2);

            //Stop stopwatch in order to restart it
            stopwatch.Stop();
            return realUploadSpeedInKbs;
        }

        /// <summary>
        /// Besides the share event and toast, percents 1 and 2 set the share's Transmitting state
        /// on and 98 or more set it off. A value of 50 only sends the event and toast.
        /// </summary>
        private void SetBarMovingToUi(long totalRead, int lastPercent, ManagedShare managedShare, string fileName)
        {
            SendShareEventMessage(managedShare, ManagedShareEventType.File);

            PublishFileProgressToastEvent(FileToastEventType.Update, lastPercent, fileName);

            if (lastPercent > 0 && lastPercent <= 2)
                _eventPublisher.Publish(new SetShareStateMessage(managedShare.ShareId, true, ShareState.Transmitting));

            if (lastPercent >= 98)
                _eventPublisher.Publish(new SetShareStateMessage(managedShare.ShareId, false, ShareState.Transmitting));
        }

        private void SetMangedShareToDefaultView(ManagedShare managedShare, ManagedShareEventType managedShareEventType)
        {
            SendShareEventMessage(managedShare,managedShareEventType);
        }

        /// <summary>
        /// The StreamReader's using block also disposes the passed stream, so callers must not use
        /// it afterwards.
        /// </summary>
        private string ReadStreamToEnd(Stream s)
        {
            using (s)
            using (var sr = new StreamReader(s, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }
        #endregion

        /// <summary>
        /// Flips the pause flag that the upload loop polls, clears blnPauseLog so the next pause is
        /// logged again, and republishes the last percent and file name.
        /// </summary>
        public void PauseOrContinueUpload()
        {
            blnPauseLog = false;
            blnPauseUpload = !blnPauseUpload;
            PublishFileProgressToastEvent(FileToastEventType.Update, lastProcentToBar, uploadFilenameTmp);
            UpdateShareDetailProgressBar?.Invoke(blnPauseUpload, lastProcentToBar);
        }

        public bool IsUploadPaused()
        {
            return blnPauseUpload;
        }

        private class DomainMessage
        {
            public DomainEventType DomainEventType;
        }

        public enum FileLockMessage
        {
            FileIsLockedBy,
            FileAlreadyLocked,
            FileAlreadyUnlocked,
            UserOffline,
            ShareOffline,
            FailedTalkingToServer,
            ProgramError,
            ServerError,
            Default
        }

        public enum FileLockReturnType
        {
            Success,
            FileIsLocked,
            ProgramError,
            UserOffline,
            ShareOffline,
            FailedTalkingToServer,
            ServerError,
            FileIsAlredyLocked,
            FileIsAlredyOpen,
            OneFileLockHack,
        }

        /// <summary>
        /// Sequential layout with CharSet.Auto, so that field order and string marshalling follow
        /// the native folder custom settings structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct LPSHFOLDERCUSTOMSETTINGS
        {
            public uint dwSize;
            public uint dwMask;
            public IntPtr pvid;
            public string pszWebViewTemplate;
            public uint cchWebViewTemplate;
            public string pszWebViewTemplateVersion;
            public string pszInfoTip;
            public uint cchInfoTip;
            public IntPtr pclsid;
            public uint dwFlags;
            public string pszIconFile;
            public uint cchIconFile;
            public int iIconIndex;
            public string pszLogo;
            public uint cchLogo;
        }

        public struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public int Attributes;
        }

        public enum SubApllyJournalType
        {
            BothMatches,
            OnlyParentId,
            OnlyInternalNameId,
            RenameDirectoryEvent,
            RenameFileEvent,
            MissingJournal,
            DoNothing,
        }

        /// <summary>
        /// TokenUser starts at 1 and the rest count up from it, matching the native token
        /// information class numbering.
        /// </summary>
        private enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId,
            TokenGroupsAndPrivileges,
            TokenSessionReference,
            TokenSandBoxInert,
            TokenAuditPolicy,
            TokenOrigin
        }

        /// <summary>
        /// Wraps one SID_AND_ATTRIBUTES, matching the native TOKEN_USER layout.
        /// </summary>
        public struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }
    }
}
