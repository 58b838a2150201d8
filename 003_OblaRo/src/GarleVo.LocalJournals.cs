/*
 * Turns local file changes into journal entries, checks files against the server, cleans up after
 * a transfer ends and saves shares as JSON. AddLocalJournalEvent drops names that match fixed
 * patterns, copies changed content into the configured upload folder with a JSON ".RFMETA"
 * sidecar, and queues CompileJournals on _compileJournalsQueue. CheckFiles walks a tree and calls
 * CheckFileOnServer for each node; when a file is missing there, CreateRestoreFile copies it back
 * from local copies and can call CompileJournals directly. RemoveFromManagerShare runs under the
 * share's LocalClientJournalSync lock. It drops a finished journal and deletes or moves its upload
 * files into MissingParrent, Fail or Conflict. Many methods set ShareChanged and
 * FilesystemChanged, and WriteChangedShares reads them to decide which shares WriteShareToDisk
 * saves under ShareLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows;
using ApiInterface;
using Foundation.Logging;
using Common;
using GatewayConnect;
using Newtonsoft.Json;
using OblaRo.Tracing;


namespace OblaRo
{
    public partial class GarleVo : IGarleVoEx, IGarleVo
    {
        #region GARLEVO PRIVATEMETHODS

        /// <summary>
        /// Records one local change for virtualFile. Directories and files that pass the name
        /// filters get a LocalJournal queued for CompileJournals. When ChangeTrigger is set, the
        /// file's content is also copied into the upload folder under a new upload name. Any
        /// exception is logged as ADDJRN100 and not rethrown. In that case no journal is queued,
        /// but the flags set at the top stay set.
        /// </summary>
        private void AddLocalJournalEvent(VirtualFile virtualFile, ClientJournalEventType clientJournalEventType, string oldName = "")
        {
            // The trace scope wraps the whole method, so it is disposed on every path, including
            // the early returns of the filters below.
            using (CoreTrace.TraceAddLocalJournalEvent(virtualFile, clientJournalEventType, oldName))
            {
                try
                {
                    // These flags and owner fields are set before any filtering, so a file that is
                    // ignored below still marks its share and the filesystem as changed.
                    virtualFile.ManagedShare.ShareChanged = true;
                    FilesystemChanged = true;
                    virtualFile.ItMine = true;
                    virtualFile.User = _configurationManager.Configuration.UserId;

                    // The name filters apply to files only. A directory always goes straight on to
                    // journaling.
                    if (!virtualFile.Attributes.HasFlag(FileAttributes.Directory))
                    {
                        // Thumbs.db, desktop.ini and "*.IDENTIFIER" are matched
                        // case-insensitively. They are the only filters that also clear
                        // ChangeTrigger before returning; the later filters leave it as it was.
                        if (virtualFile.PublicName.ToLower() == "thumbs.db")
                        {
                            CoreTrace.TraceLegacyMessage(virtualFile, "Ignoring Thumbs.db", "", LegacyTraceSeverity.Ts_30);
                            virtualFile.ChangeTrigger = false;
                            return;
                        }
                        if (virtualFile.PublicName.ToLower() == "desktop.ini")
                        {
                            CoreTrace.TraceLegacyMessage(virtualFile, "Ignoring desktop.ini", "", LegacyTraceSeverity.Ts_30);
                            virtualFile.ChangeTrigger = false;
                            return;
                        }
                        // Any name ending in ".IDENTIFIER" in any case matches, for example
                        // "setup.exe:Zone.Identifier".
                        if (virtualFile.PublicName.ToUpper().EndsWith(".IDENTIFIER"))
                        {
                            CoreTrace.TraceLegacyMessage(virtualFile, "Ignoring Zone.IDENTIFIER", "", LegacyTraceSeverity.Ts_50);
                            virtualFile.ChangeTrigger = false;
                            return;
                        }

                        // Hidden files are dropped, and the drop is also written to the share log
                        // under the share's alias.
                        if ((virtualFile.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                        {
                            CoreTrace.TraceLegacyMessage(virtualFile, "AddLocalJournal Ignoring Hidden file", "", LegacyTraceSeverity.Ts_30);
                            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information, "AddLocalJournal Ignoring Hidden file :" + virtualFile.PublicName);
                            return;
                        }

                        // This test is case-sensitive. "Database1.mdb" is ignored, but
                        // "database1.mdb" and "Database1.MDB" go on to be journaled.
                        if (virtualFile.PublicName.StartsWith("Database") && virtualFile.PublicName.EndsWith(".mdb"))
                        {
                            CoreTrace.TraceLegacyMessage(virtualFile, "AddLocalJournal Ignoring Temp database file", "", LegacyTraceSeverity.Ts_30);
                            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information, "AddLocalJourna Ignoring Temp database file:" + virtualFile.PublicName);
                            return;
                        }

                        // Names such as "~$report.docx" or ".~lock.report.odt#" are dropped here.
                        if (virtualFile.PublicName.StartsWith("~") || virtualFile.PublicName.StartsWith(".~"))
                        {
                            CoreTrace.TraceLegacyMessage(virtualFile, "AddLocalJournal Ignoring StartsWith .~", "", LegacyTraceSeverity.Ts_30);
                            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information, "AddLocalJournal Ignoring StartsWith .~:" + virtualFile.PublicName);
                            return;
                        }

                        //Jokes on Microsoft onlyoffice
                        var split = virtualFile.PublicName.Split(new[] { '.' });
                        // Split always returns at least one part, so the index is valid. For
                        // "report.docx~" the last part is "docx~" and the file is dropped. A name
                        // without a dot, such as "notes~", is checked whole and is dropped too.
                        if (split[split.Length - 1].Contains("~"))
                        {
                            CoreTrace.TraceLegacyMessage(virtualFile, "AddLocalJournal Ignoring Extension contains ~", "", LegacyTraceSeverity.Ts_30);
                            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information, "AddLocalJournal Ignoring Extension contains ~:" + virtualFile.PublicName);
                            return;
                        }

                        // Both ".tmp" and ".partial" are compared in lower case, so "Setup.TMP"
                        // and "movie.Partial" are dropped as well.
                        if (virtualFile.PublicName.ToLower().EndsWith(".tmp"))
                        {
                            CoreTrace.TraceLegacyMessage(virtualFile, "AddLocalJournal Ignoring EndsWith .tmp", "", LegacyTraceSeverity.Ts_30);
                            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information, "AddLocalJournal Ignoring EndsWith .tmp:" + virtualFile.PublicName);
                            return;
                        }
                        if (virtualFile.PublicName.ToLower().EndsWith(".partial"))
                        {
                            CoreTrace.TraceLegacyMessage(virtualFile, "AddLocalJournal Ignoring EndsWith .partial", "", LegacyTraceSeverity.Ts_30);
                            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information, "AddLocalJournal Ignoring EndsWith .partial:" + virtualFile.PublicName);
                            return;
                        }

                    }

                    // Only directories and files that passed every filter reach this point.
                    Log.LogInfo("Added Journal event:{0} - {1} - {2}", virtualFile.ManagedShare.AliasName, virtualFile.PublicName, clientJournalEventType);
                    ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information, string.Format("Added Journal event:{0} - {1}", virtualFile.PublicName, clientJournalEventType));
                    var localJournal = new LocalJournal();
                    // With ChangeTrigger set, the content is copied now into the upload folder
                    // under UploadName. The journal then points at that copy rather than at the
                    // live file.
                    if (virtualFile.ChangeTrigger)
                    {
                        // A fresh name is made for each event: "U" plus two 36-character GUIDs, 73
                        // characters in all. Two events for the same file therefore never share an
                        // upload copy.
                        virtualFile.UploadName = "U" + Guid.NewGuid() + Guid.NewGuid();

                        ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information, "Start copy: " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ", Size: " + Helper.FormatBytes(virtualFile.EndOfFile) + ", Publicname: " + virtualFile.PublicName + " - Diskname: " + virtualFile.DiskName);
                        var st = new Stopwatch();
                        st.Start();
                        var loopcount = 0;
                        // The loop repeats only after a DirectoryNotFoundException. A directory, a
                        // finished copy and a missing source all end it at once.
                        while (true)
                        {
                            loopcount = loopcount + 1;
                            try
                            {
                                if (virtualFile.Attributes.HasFlag(FileAttributes.Directory))
                                {
                                    break;
                                }
                                // FilePathD gives the path the content is copied from. If the file
                                // is not there, the FileNotFoundException below handles it.
                                var filePath = FilePathD(virtualFile, false);
                                if (File.Exists(filePath))
                                {
                                    // The target name is new for this event, so File.Copy, which
                                    // does not overwrite, meets no existing file.
                                    File.Copy(filePath, Path.Combine(_configurationManager.Configuration.FilePath, virtualFile.UploadName));
                                    break;
                                }
                                // A missing source is logged and the loop ends. Journaling then
                                // goes on without an upload copy, and the metadata file is still
                                // written.
                                throw new FileNotFoundException(filePath);
                            }
                            catch (FileNotFoundException)
                            {
                                ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Error, string.Format("Error preparing upload file {0}, cache path not found", virtualFile.PublicName));
                                break;
                            }
                            catch (DirectoryNotFoundException)
                            {
                                // The upload folder is created and the copy is tried again. Trace:
                                // attempt 1 fails, folder created, continue; attempt 2 likewise;
                                // attempt 3 has loopcount 3 > 2 and rethrows. The outer catch then
                                // logs it and no journal is queued.
                                ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Error, string.Format("Error preparing upload file {0}, attempting to create directory : {1} ", virtualFile.PublicName, _configurationManager.Configuration.FilePath));
                                Directory.CreateDirectory(_configurationManager.Configuration.FilePath);
                                if (loopcount > 2)
                                {
                                    ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Critical, string.Format("Fatal error : Unable to create update journal ({0})", virtualFile.PublicName));
                                    throw;
                                }
                                continue;
                            }
                        }
                        st.Stop();
                        ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information, "End copy: Milliseconds: " + st.ElapsedMilliseconds + " - Publicname: " + virtualFile.PublicName + " - Uploadname: " + virtualFile.UploadName);
                        // The journal gets a shallow snapshot here, and it is replaced again
                        // further down.
                        localJournal.vFile = ShallowVfile(virtualFile);
                        //Create a copy of the VirtuelFile

                        var oldarchivedFullName = virtualFile.ArchivedFullName;
                        // The metadata is written while ArchivedFullName holds the parent's
                        // virtual path, and it is put back after this block whether or not writing
                        // succeeded.
                        try
                        {
                            //Replace the archived path, to avoid giving the other gateways.
                            //the full path.

                            virtualFile.ArchivedFullName = GetVirtuelPath(virtualFile.Parent);
                            var metaDataFilename = virtualFile.UploadName + "-" + virtualFile.PublicName;
                            // The "UploadName-PublicName" prefix is cut to 250 characters before
                            // ".RFMETA" (7 characters) is added, so the name has at most 257
                            // characters. Example: 73 + 1 + a 200-character public name = 274, cut
                            // to 250, giving 257.
                            if (metaDataFilename.Length > 250)
                            {
                                metaDataFilename = metaDataFilename.Substring(0, 250);
                            }
                            metaDataFilename = metaDataFilename + ".RFMETA";
                            // AppendAllText creates the sidecar or adds to it. It holds the JSON
                            // of the whole VirtualFile, including the temporary ArchivedFullName.
                            File.AppendAllText(Path.Combine(_configurationManager.Configuration.FilePath, metaDataFilename),
                                JsonConvert.SerializeObject(virtualFile));
                        }
                        catch (Exception ex)
                        {
                            // A metadata failure is logged to the alias's "_Spacemanager" log at
                            // Fatal severity. The copy and the journal still go ahead.
                            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName + "_Spacemanager", LogSeverity.Fatal, "Metadata creation failed: " + ex.Message);
                        }
                        //Reset the archived path
                        virtualFile.ArchivedFullName = oldarchivedFullName;
                        // Clearing ChangeTrigger means a later event on this file copies again
                        // only if the trigger is set again.
                        virtualFile.ChangeTrigger = false;
                    }
                    else
                    {
                        // Without ChangeTrigger no copy is made, and the journal carries whatever
                        // UploadName the file already has.
                        localJournal.vFile = ShallowVfile(virtualFile);
                    }

                    // The delay follows the event type passed in, clientJournalEventType.
                    if (clientJournalEventType == ClientJournalEventType.Create)
                    {
                        // JournalCreate is set in the future. For example, with EventDelay 10 a
                        // Create journal gets a time 10 seconds from now.
                        localJournal.JournalCreate = DateTime.Now.AddSeconds(EventDelay);
                    }
                    else
                    {
                        localJournal.JournalCreate = DateTime.Now.AddSeconds(EventDelayShort);
                    }
                    localJournal.LocalJournalType = clientJournalEventType;
                    localJournal.OldName = oldName;
                    // The snapshot is taken again after ChangeTrigger was cleared and
                    // ArchivedFullName was put back, so the queued journal sees those final
                    // values.
                    localJournal.vFile = ShallowVfile(virtualFile);

                    var localJournalCopy = clientJournalEventType;
                    // CompileJournals does not run here. The lambda is queued and runs when
                    // _compileJournalsQueue is processed, and virtualFile.ManagedShare is read at
                    // that time.
                    _compileJournalsQueue.Enqueue(() => CompileJournals(localJournal, virtualFile.ManagedShare));
                    // An Update whose snapshot has EndOfFile 0 has already been queued. It is only
                    // reported, as a Warning with the file's indented JSON.
                    if (localJournalCopy == ClientJournalEventType.Update)
                    {
                        if (localJournal.vFile.EndOfFile == 0)
                        {
                            var dump = JsonConvert.SerializeObject(localJournal.vFile, Formatting.Indented);
                            var message = "Viritual File : " + Environment.NewLine + dump;

                            LogSpaceManagerDebug("AddLocalJournalEvent 0 size update was just compiled in", message, true, Foundation.LogEntryType.Warning, "AddLocalJournalEvent");
                        }
                    }
                    // The flags are raised again after queuing, so a save pass that ran in the
                    // meantime is followed by another.
                    virtualFile.ManagedShare.ShareChanged = true;
                    FilesystemChanged = true;

                }
                catch (Exception ex) { LogSpaceManagerDebug("ADDJRN100", ex.Message, true, Foundation.LogEntryType.ErrorStackTrace, "AddLocalJournalEvent"); }
            }
        }

        /// <summary>
        /// Walks a file tree depth-first: each node first, then its children from
        /// Context.mFileList. Files that are not hidden and have EndOfFile &gt; 0 are checked on
        /// the server and counted in CheckedFiles. Hidden or empty entries are counted in
        /// CheckedFolders. An exception at a node ends the walk below that node and is not passed
        /// on.
        /// </summary>
        public void CheckFiles(VirtualFile vFile)
        {
            // The share's TransmitTimeout is pushed one minute ahead at every node, so during the
            // walk it stays about one minute past the last node visited.
            vFile.ManagedShare.TransmitTimeout = DateTime.Now.AddMinutes(1);
            try
            {
                if (!vFile.Attributes.HasFlag(FileAttributes.Hidden) && vFile.EndOfFile > 0)
                {
                    CheckFileOnServer(vFile);
                    CheckedFiles = CheckedFiles + 1;
                }
                else
                {
                    CheckedFolders = CheckedFolders + 1;
                }

                foreach (var cfile in vFile.Context.mFileList)
                {
                    CheckFiles(cfile);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Restores a file found locally and optionally queues it for upload again. With
        /// RestorePath set, `from` is copied into fullFilePath under PublicName, and Hidden,
        /// ReadOnly and encryption are removed from the copy. With upload set, the upload copy is
        /// ensured and a journal is compiled at once.
        /// </summary>
        public void CreateRestoreFile(string fullFilePath, FileInfo fileInfo, string from, VirtualFile virtualFile, bool upload, bool IsInUploadFolder)
        {
            if (RestorePath)
            {
                // The helper creates the folder, marks it Hidden and ignores its own errors.
                CreateDirectory(fullFilePath);
                // File.Copy does not overwrite. If the restored file already exists it throws, and
                // CheckFileOnServer's catch counts the file as failed.
                File.Copy(from, Path.Combine(fullFilePath, virtualFile.PublicName));
                if (fileInfo.Attributes.HasFlag(FileAttributes.Hidden))
                {
                    // The new attributes come from the source FileInfo, not from the copy, with
                    // Hidden masked out.
                    File.SetAttributes(Path.Combine(fullFilePath, virtualFile.PublicName), fileInfo.Attributes & ~FileAttributes.Hidden);
                }

                if (fileInfo.Attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    File.SetAttributes(Path.Combine(fullFilePath, virtualFile.PublicName), fileInfo.Attributes & ~FileAttributes.ReadOnly);
                }

                if (fileInfo.Attributes.HasFlag(FileAttributes.Encrypted))
                {
                    // File.Decrypt removes EFS encryption from the restored copy in place.
                    File.Decrypt(Path.Combine(fullFilePath, virtualFile.PublicName));
                }
            }
            if (upload)
            {
                // IsInUploadFolder is true when `from` already is the upload copy, so no second
                // copy is made. Otherwise an existing UploadName is reused, or a new "RE" plus two
                // GUIDs name is made.
                if (!IsInUploadFolder)
                {
                    if (string.IsNullOrEmpty(virtualFile.UploadName))
                    {
                        virtualFile.UploadName = "RE" + Guid.NewGuid() + Guid.NewGuid();
                    }
                    File.Copy(from, Path.Combine(_configurationManager.Configuration.FilePath, virtualFile.UploadName));
                }
                // ReadOnly and Hidden are cleared on the VirtualFile itself before the snapshot,
                // so the journal never carries them.
                virtualFile.Attributes = virtualFile.Attributes & ~FileAttributes.ReadOnly;
                virtualFile.Attributes = virtualFile.Attributes & ~FileAttributes.Hidden;

                var localJournal = new LocalJournal();
                localJournal.vFile = ShallowVfile(virtualFile);
                // The delay follows the same Create/Update choice that is made from Tick below.
                if (virtualFile.Tick == 0)
                {
                    localJournal.JournalCreate = DateTime.Now.AddSeconds(EventDelay);
                }
                else
                {
                    localJournal.JournalCreate = DateTime.Now.AddSeconds(EventDelayShort);
                }
                // Tick 0 gives a Create journal. Any other Tick gives an Update.
                if (virtualFile.Tick == 0)
                {
                    localJournal.LocalJournalType = ClientJournalEventType.Create;
                }
                else
                {
                    localJournal.LocalJournalType = ClientJournalEventType.Update;
                }

                localJournal.OldName = "";
                localJournal.vFile = ShallowVfile(virtualFile);
                // Unlike AddLocalJournalEvent, CompileJournals runs directly on the calling thread
                // here.
                CompileJournals(localJournal, virtualFile.ManagedShare);
                virtualFile.ManagedShare.ShareChanged = true;
                FilesystemChanged = true;
            }
        }

        /// <summary>
        /// Asks the server for the tail of the file and sorts the result into CheckedOk,
        /// CheckedFailed or CheckedSkibbed. bytesToCheck = EndOfFile - 100, at least 1, and offset
        /// = EndOfFile - bytesToCheck. EndOfFile 1000 gives 900 and 100. EndOfFile 50 gives 1 and
        /// 49.
        /// </summary>
        public void CheckFileOnServer(VirtualFile virtualFile)
        {
            try
            {
                var bytesToCheck = virtualFile.EndOfFile - 100;
                if (bytesToCheck < 1)
                {
                    bytesToCheck = 1;
                }
                var offset = virtualFile.EndOfFile - bytesToCheck;
                var responseCode = 0;
                // Without an UploadUrl the server is not asked and responseCode stays 0. A file
                // with offset above 0 is then handled as missing, while a 1-byte file (offset 0)
                // is counted as skipped.
                if (virtualFile.UploadUrl != null)
                {
                    responseCode = StartDownloadFileCheck(virtualFile, virtualFile.ManagedShare, bytesToCheck, offset);
                }
                // A negative code shows a message box and returns without changing any counter.
                if (responseCode < 0)
                {
                    MessageBox.Show("Failed: " + responseCode);
                    return;
                }

                var directoryPath = GetVirtuelPath(virtualFile.Parent);
                // A code below offset means the server copy was not found. The file is then looked
                // for in the upload folder, then in the temp folder, and otherwise written to the
                // missing list.
                if (responseCode < offset)
                {
                    var fullFilePath = Path.Combine(RestorePathName, directoryPath);
                    //If we didn't find on the server, find it locally in upload folder
                    var from = Path.Combine(_configurationManager.Configuration.FilePath, virtualFile.UploadName ?? string.Empty);
                    var fileInfo = new FileInfo(from);

                    //Is the file in the cache?
                    if (fileInfo.Exists && fileInfo.Length == virtualFile.EndOfFile)
                    {
                        //trying to find the file locally Short.
                        CreateRestoreFile(fullFilePath, fileInfo, from, virtualFile, UploadFilesAgain, true);
                        CheckedOk = CheckedOk + 1;
                        return;
                    }


                    //trying to find the file locally Long.
                    if (virtualFile.DiskName != null)
                    {
                        // The second place searched is TempFilePath\DiskName. Again the length
                        // must match exactly.
                        from = Path.Combine(_configurationManager.Configuration.TempFilePath, virtualFile.DiskName);
                        fileInfo = new FileInfo(from);
                        if (fileInfo.Exists && fileInfo.Length == virtualFile.EndOfFile)
                        {
                            CreateRestoreFile(fullFilePath, fileInfo, from, virtualFile, UploadFilesAgain, false);
                            CheckedOk = CheckedOk + 1;
                            return;
                        }

                        var missingText = GetVirtuelPath(virtualFile) + " - " + virtualFile.PublicName + " IntId: " + virtualFile.InternalName + " UplId: " + virtualFile.UploadName + Environment.NewLine;
                        // Each missing file adds one line to "<ShareId>_Missingfiles.txt" in
                        // TempFilePath. The line holds the virtual path, public name, internal
                        // name and upload name.
                        File.AppendAllText(_configurationManager.Configuration.TempFilePath + "\\" + virtualFile.ManagedShare.ShareId + "_Missingfiles.txt", missingText);

                        CheckedFailed = CheckedFailed + 1;
                        return;
                    }

                    // Without a DiskName the temp folder is not searched, and the file goes
                    // straight into the same missing list.
                    var missingText1 = GetVirtuelPath(virtualFile) + " - " + virtualFile.PublicName + " IntId: " + virtualFile.InternalName + " UplId: " + virtualFile.UploadName + Environment.NewLine;
                    File.AppendAllText(_configurationManager.Configuration.TempFilePath + "\\" + virtualFile.ManagedShare.ShareId + "_Missingfiles.txt", missingText1);




                    CheckedFailed = CheckedFailed + 1;
                    return;
                }

                // A code at or above offset means the server holds the file, and it is counted as
                // skipped.
                CheckedSkibbed = CheckedSkibbed + 1;
            }
            catch (Exception ex)
            {
                // Any exception counts as a failed check, including File.Copy errors raised inside
                // CreateRestoreFile.
                CheckedFailed = CheckedFailed + 1;
            }
        }

        /// <summary>
        /// Creates a folder, sets its attributes to Hidden, and decrypts it with DecryptFile when
        /// it is encrypted. Every exception is swallowed, so a caller cannot tell whether this
        /// worked. A later copy into the folder fails instead.
        /// </summary>
        private void CreateDirectory(string directoryPath)
        {
            try
            {
                // Directory.CreateDirectory also returns an existing folder, so a folder that
                // already exists is marked Hidden too.
                Directory.CreateDirectory(directoryPath).Attributes = FileAttributes.Hidden;
                try
                {
                    var info = new DirectoryInfo(directoryPath);
                    if (info.Attributes.HasFlag(FileAttributes.Encrypted))
                    {
                        DecryptFile(directoryPath, 0);
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// This method are called to remove local journal and local upload file.
        /// after there has been an eject or an critical error to avoid an infinit looping problem.
        /// </summary>
        /// <param name="managedShare"></param>
        /// <param name="localJournal"></param>
        /// <param name="removeLocalFile"></param>
        internal void RemoveFromManagerShare(ManagedShare managedShare, LocalJournal localJournal, bool removeLocalFile, FileResponseCode fileResponseCode)
        {
            // Everything below, including the file deletes and moves, runs while
            // LocalClientJournalSync is held. The transmit fields are reset after the try, so they
            // are reset even when removal throws.
            lock (managedShare.LocalClientJournalSync)
            {
                try
                {
                    managedShare.LocalClientJournals.Remove(localJournal);
                    LogCancelPendingTransferSessionEvent(localJournal.vFile, localJournal.LocalJournalType, null);
                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "RemoveFromManagerShare: My transmission, remove local Transmit: " + localJournal.vFile.PublicName);
                    // This path is used only in the failure branch, to check whether an upload
                    // copy exists before moving files.
                    var filePathUpload = _configurationManager.Configuration.FilePath + "\\" + localJournal.vFile.UploadName;

                    //If an upload was successful we delete the local files. The parent might not exist ParrentId.
                    //Ass a temporary solution we move the files, and keep the MetaData.
                    //The AssetManager detects movement of upload files.
                    //We need the metadata, because they contain all the information about the file.
                    if (removeLocalFile)
                    {
                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "RemoveFromManagerShare: My transmission, remove local file: " + localJournal.vFile.PublicName);
                        try
                        {
                            // MissingParrent is created under the upload folder on every call that
                            // removes local files, whether or not anything is moved into it.
                            var missingPath = Path.Combine(_configurationManager.Configuration.FilePath, "MissingParrent");
                            CreateDirectory(missingPath);

                            //If the transfer of dokkens is halted by an eject, we dont want to move all the content to MissingParrents
                            //because the VirtuelfileSystem doesn't send journal delete event.
                            if (!string.IsNullOrEmpty(localJournal.vFile.UploadName))
                            {
                                // The prefix match finds the upload copy and its sidecar, for
                                // example "U…" and "U…-report.docx.RFMETA". This is why two files
                                // is the expected upper limit.
                                var files = Directory.EnumerateFiles(_configurationManager.Configuration.FilePath, localJournal.vFile.UploadName + "*").ToList();

                                //if more than 2 files with the same uploadname, then something is wrong.
                                if (files.Count() <= 2)
                                {
                                    foreach (var filePath in files)
                                    {
                                        try
                                        {
                                            // If the parent is still in VFileIdIndex, the file is
                                            // deleted. Otherwise it is moved to MissingParrent and
                                            // MoveMetaData is called with the old and new path.
                                            if (managedShare.VFileIdIndex.ContainsKey(localJournal.vFile.ParrentId))
                                            {
                                                File.Delete(filePath);
                                                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "Removing file in RemoveFromManagerShare: " + localJournal.vFile.UploadName);
                                            }
                                            else
                                            {
                                                var destpath = Path.Combine(missingPath, Path.GetFileName(filePath));
                                                // On a name clash the file already in the target
                                                // folder is renamed with DateTime.Now.Ticks
                                                // appended, so the move below does not fail on an
                                                // existing name.
                                                if (File.Exists(destpath))
                                                {
                                                    File.Move(destpath, destpath + DateTime.Now.Ticks);
                                                }
                                                File.Move(filePath, destpath);
                                                MoveMetaData(filePath, destpath, localJournal.vFile);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failed delete or move is logged, and the loop goes
                                            // on with the remaining files.
                                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "Move to MissingParrent failed: " + ex.Message);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "No upload name, then no delete");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex,
                                string.Format("Error707: Cant delete local file {0} - {1}",
                                    localJournal.vFile.PublicName, localJournal.vFile.InternalName));
                        }
                    }
                    else
                    {
                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "My transmission, Fail, NOT removing local file: " + localJournal.vFile.PublicName + " - ");
                        try
                        {
                            var startpath = "Fail";
                            
                            // A Conflict response sends the files to the "Conflict" subfolder. Any
                            // other response sends them to "Fail".
                            if(fileResponseCode == FileResponseCode.Conflict)
                            {
                                startpath = "Conflict";
                            }

                            //If the send of an update succeeds, but the send of the metadata fails we need to put the
                            //update file into Fail, Dokkens will discover the upload-file in fail and resent the metadata.

                            //This should only be done when there is a upload
                            if (File.Exists(filePathUpload))
                            {
                                var missingPath = Path.Combine(_configurationManager.Configuration.FilePath, startpath);
                                CreateDirectory(missingPath);

                                //If the transfer of dokkens is halted by an eject, we dont want to move all the content to MissingParrents
                                //because the VirtuelfileSystem doesn't send journal delete event.
                                if (!string.IsNullOrEmpty(localJournal.vFile.UploadName))
                                {
                                    var files = Directory.EnumerateFiles(_configurationManager.Configuration.FilePath, localJournal.vFile.UploadName + "*").ToList();

                                    //if more than 2 files with the same uploadname, then something is wrong.
                                    if (files.Count() <= 2)
                                    {
                                        foreach (var filePath in files)
                                        {
                                            try
                                            {
                                                // The same rename-on-clash rule applies here, but
                                                // MoveMetaData is not called. The sidecar moves like
                                                // any other file.
                                                var destpath = Path.Combine(missingPath, Path.GetFileName(filePath));
                                                if (File.Exists(destpath))
                                                {
                                                    File.Move(destpath, destpath + DateTime.Now.Ticks);
                                                }
                                                File.Move(filePath, destpath);
                                            }
                                            catch (Exception ex)
                                            {
                                                // A failed move is logged as Critical under the
                                                // chosen subfolder's name, and the other files are
                                                // still tried.
                                                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Critical, "My transmission, Fail to move MetaData to Subfolder " + startpath + "   error: " + ex.Message);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "No upload name, then no delete");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Critical, "My transmission, Fail to move file to conflict " + ex.Message);
                        }
                    }
                    // Both branches end the same way: the share event is sent, the counters are
                    // reset, TransmitSleep is signalled and the share is flagged for saving.
                    SendShareEventMessage(managedShare, ManagedShareEventType.LocalFileTransmitted);

                    managedShare.TransmitCounter = 0;
                    //We need to start the waiting sleep timer to wait for
                    //a redownloade
                    TransmitSleep.Add("Go");
                    managedShare.ShareChanged = true;
                    FilesystemChanged = true;
                    // The count is read after the journal was removed, so it shows the journals
                    // still waiting.
                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "Remove local remove done, LocalJournals Left: " + managedShare.LocalClientJournals.Count());

                }
                catch (Exception ex)
                {
                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "Error removing the transmit: " + ex.Message);
                }
                // This reset runs even after an exception above, so the share never keeps a
                // TransmitId for a journal that was already removed.
                managedShare.TransmitId = null;
                managedShare.TransmitCounter = 0;
                managedShare.TransmitTimeout = DateTime.MinValue;
                managedShare.ShareChanged = true;

            }
        }


        /// <summary>
        /// Will add reupload information to the file, to allow reupload after fask locally changed file.
        /// </summary>
        /// <param name="managedShareFile"></param>
        /// <param name="clientJournalEventType"></param>
        /// <param name="managedShare"></param>
        private void CreateLocalJournalReUpload(VirtualFile managedShareFile, ClientJournalEventType clientJournalEventType, ManagedShare managedShare)
        {
            /*One file going for transfer, now strikes the next file to be uploaded,
             and as a result the file off the cache may not match*/
            VirtualFile virtualFile = null;
            // If the index holds an entry with the same InternalName, the fields listed below are
            // copied from managedShareFile into it. Fields not listed keep their old values in the
            // indexed entry.
            if (managedShare.VFileIdIndex.TryGetValue(managedShareFile.InternalName, out virtualFile))
            {
                virtualFile.InternalName = managedShareFile.InternalName;
                virtualFile.DiskName = managedShareFile.DiskName;
                virtualFile.Mime = managedShareFile.Mime;
                virtualFile.EndOfFile = managedShareFile.EndOfFile;
                virtualFile.AllocationSize = managedShareFile.AllocationSize;
                virtualFile.LocalPos = managedShareFile.LocalPos;
                virtualFile.PublicName = managedShareFile.PublicName;
                virtualFile.CreationTime = managedShareFile.CreationTime;
                virtualFile.LastAccessTime = managedShareFile.LastAccessTime;
                virtualFile.LastWriteTime = managedShareFile.LastWriteTime;
                virtualFile.Attributes = managedShareFile.Attributes;
                virtualFile.ParrentId = managedShareFile.ParrentId;
                virtualFile.ShareId = managedShareFile.ShareId;
                virtualFile.UploadUrl = managedShareFile.UploadUrl;
                virtualFile.UploadName = managedShareFile.UploadName;
                virtualFile.ArchivedFullName = managedShareFile.ArchivedFullName;
                virtualFile.NoOfChildren = managedShareFile.NoOfChildren;
                virtualFile.Local = managedShareFile.Local;
                virtualFile.LocalDate = managedShareFile.LocalDate;
                virtualFile.User = managedShareFile.User; 
                virtualFile.OfficeFix = managedShareFile.OfficeFix;
                virtualFile.ItMine = managedShareFile.ItMine;
            }
            var localJournal = new LocalJournal();
            // The journal snapshots managedShareFile, not the indexed entry. It is compiled
            // directly with EventDelay for every event type, and OldName is not set.
            localJournal.vFile = ShallowVfile(managedShareFile);
            localJournal.JournalCreate = DateTime.Now.AddSeconds(EventDelay);
            localJournal.LocalJournalType = clientJournalEventType;
            CompileJournals(localJournal, managedShareFile.ManagedShare);
        }
        #endregion


        #region GARLEVO WRITE METHODS
        /// <summary>
        /// Saves each share whose ShareChanged is set. FilesystemChanged is cleared first, so a
        /// change flagged during the pass sets it again and is not lost. Any failure sets it back
        /// to true so a later pass tries again. Stop is checked before the pass and before each
        /// share.
        /// </summary>
        private void WriteChangedShares()
        {
            FilesystemChanged = false;
            if (!Stop)
            {
                try
                {
                    foreach (var share in Shares)
                    {
                        if (Stop)
                        {
                            return;
                        }
                        if (share.ShareChanged)
                        {
                            try
                            {
                                WriteShareToDisk(share);
                            }
                            catch (Exception ex)
                            {
                                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex,
                                string.Format("SHA201: Share:{0} save failed.", share.AliasName));
                                FilesystemChanged = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    FilesystemChanged = true;
                }
            }
        }


        /// <summary>
        /// Saves all shares at shutdown. A share is written if it changed or if it still has
        /// pending local journals. A failure on one share is logged and the others are still saved.
        /// </summary>
        private void WriteShares()
        {
            Log.LogInfo("CLOSE SPACEMANAGER: SAVE shares");
            try
            {
                foreach (ManagedShare share in Shares)
                {
                    try
                    {
                        if (share.ShareChanged)
                        {
                            WriteShareToDisk(share);
                            Log.LogInfo("EXIT200: Share: {0} saved. because of changes", share.AliasName);
                        }
                        else if (share.LocalClientJournals != null && share.LocalClientJournals.Any())
                        {
                            WriteShareToDisk(share);
                            Log.LogInfo("EXIT201: Share:{0} saved. because of localJournal", share.AliasName);
                        }
                        else
                        {
                            Log.LogInfo("EXIT202: Share:{0} already saved.", share.AliasName);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex,
                            string.Format("EXIT201: - Share: {0} save faild.", share.AliasName));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex,
                    "CLOSE SPACEMANAGER: FAIL");
            }

        }
        
        /// <summary>
        /// Saves the share as JSON to UserConfigPath\SharePath\Share.bin under ShareLock, with up
        /// to five attempts one second apart. Each failure sets ShareChanged so a later pass tries
        /// again. Five failures take about five seconds of sleeping and end with an error log.
        /// </summary>
        public void WriteShareToDisk(ManagedShare managedShare)
        {
            try
            {
                lock (ShareLock)
                {

                    var State = 0;
                    while (State < 5)
                    {
                        try
                        {
                            var filePath = Path.Combine(_configurationManager.Configuration.UserConfigPath, managedShare.SharePath, "Share.bin");

                            // An encrypted existing file is passed to DecryptFile before it is
                            // overwritten.
                            if (File.Exists(filePath))
                            {

                                var info = new FileInfo(filePath);
                                if (info.Attributes.HasFlag(FileAttributes.Encrypted))
                                {
                                    DecryptFile(filePath, 0);

                                }
                            }
                            //Create a new directory
                            var directoryPath = Path.GetDirectoryName(filePath);
                            if (!Directory.Exists(directoryPath))
                                Directory.CreateDirectory(directoryPath);

                            var shareInJson = JsonConvert.SerializeObject(managedShare);
                            // WriteAllText replaces the whole file with the serialized share.
                            // Breaking out of the loop here ends the retries.
                            File.WriteAllText(filePath, shareInJson);

                            break;
                        }
                        catch (Exception ex1)
                        {
                            State = State + 1;
                            Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                                ex1,
                                string.Format("Try {0} SHA201.1: Share: {1} save failed.", State, managedShare.AliasName));
                            Thread.Sleep(1000);
                            if (State == 5)
                                Log.LogError("SHA201.2: Share:{0} save faild on 5 retries.", managedShare.AliasName);
                            managedShare.ShareChanged = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This outer catch only logs. A failure here leaves the share's flags as they
                // were.
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, string.Format("SHA201.3: Share: {0} Lock failed", managedShare.AliasName));
            }
        }

        #endregion
    }
}
