/*
 * Answers the CBFS Connect callbacks that query, list, resize, re-attribute and delete entries of
 * a virtual drive. Each callback resolves a path to a VirtualFile and copies its data into the
 * event arguments, or copies the event values back into the VirtualFile. Almost every handler
 * follows the same shape: capture the logified input, create an operation id, write a Start debug
 * entry, do the work, then write Success or Failed with the same id. Handlers catch all exceptions
 * and report failure through event fields such as ResultCode, FileExists or CanBeDeleted.
 * Directory listing keeps its position across calls in an ENUM_INFO object reached through a
 * GCHandle stored in EnumerationContext, and that handle must be freed on restart or when the
 * enumeration is closed.
 */
using Common;
using Foundation.Logging;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace OblaRo
{
    public partial class GarleVo
    {
        /// <summary>
        /// Writes a debug record only when DebugMode is on or the product name contains "beta" in
        /// any case, so normal builds skip all file I/O. Any exception while writing is swallowed,
        /// so a logging failure can never change the outcome of the callback that called it.
        /// </summary>
        private void DebugLogEvent(string eventName, string fileName, string input, string output, string message = "", string operationId = "")
        {
            if (!_configurationManager.Configuration.DebugMode
                && !_skinningLabels.ProductName.ToLowerInvariant().Contains("beta"))
                return;


            // The timestamp keeps four fractional-second digits, so the Start and Success entries
            // of one fast callback can still be told apart and put in order.
            var logDate = System.DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss.ffff");

            try
            {
                // The log folder sits under the user configuration path and is created on the
                // first write if it does not exist yet.
                var logDirPath = Path.Combine(_configurationManager.UserConfigPath, "NewClientLogs", "CBFS event logs");
                if (!Directory.Exists(logDirPath))
                    Directory.CreateDirectory(logDirPath);

                // Each file gets its own log, so "report.docx" writes to "report.docx - log.txt".
                // An empty name, or any name containing "desktop" (such as desktop.ini), goes to
                // the shared CbfsEvents.txt.
                var logFileName = !string.IsNullOrEmpty(fileName) && !fileName.ToLowerInvariant().Contains("desktop")
                                    ? $"{fileName} - log.txt"
                                    : "CbfsEvents.txt";

                var logFilePath = Path.Combine(logDirPath, logFileName);
                // The writer opens in append mode and is disposed after each record, so records
                // pile up across calls and the file is not held open between them.
                using (StreamWriter logFile = new StreamWriter(logFilePath, true))
                {
                    logFile.WriteLine(logDate);
                    logFile.WriteLine(eventName);
                    logFile.WriteLine($"IN:   {input}");
                    logFile.WriteLine($"OUT:  {output}");
                    logFile.WriteLine($"MSG:  {message}");
                    logFile.WriteLine($"ID:   {operationId}");
                    logFile.WriteLine("-------------------------");
                    logFile.WriteLine();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fills in name-level metadata for a single path. The VirtualFile's stored times are
        /// replaced when they are missing, and flags are added to the reported attributes based on
        /// whether the file is local and on the share's access list.
        /// </summary>
        private void CbFsGetFileInfo(object sender, callback.CBFSConnect.CbfsGetFileInfoEventArgs e)
        {
            var input = e.Logify();
            var output = string.Empty;
            // One id is shared by this call's Start entry and its closing entry, so the pair can
            // be matched when several callbacks interleave in the log.
            var callerOperationId = Guid.NewGuid().ToString();
            var fileName = Path.GetFileName(e.FileName);
            DebugLogEvent("GetFileInfo", fileName, input, "-", "Start", callerOperationId);
            _virtualDriveManager.ResetDriveTimeout();
            VirtualFile vfile = null;
            try
            {
                // A path that is not found is reported as FileExists = false and logged as
                // Success, not as an error.
                if (!FindVirtualFile(e.FileName, ref vfile))
                {
                    e.FileExists = false;
                    output = e.Logify();
                    DebugLogEvent("GetFileInfo", fileName, input, output, "Success", callerOperationId);
                    return;
                }

                // A time equal to DateTime.MinValue or to this minDate counts as "no value set".
                var minDate = new DateTime(1601, 1, 1);
                SetParentFolderPath(vfile);
                e.FileExists = true;

                // Missing times are written back into the VirtualFile, not just into the event, so
                // later queries and listings report the same value instead of a new "now" each
                // time.
                if (vfile.CreationTime == DateTime.MinValue || vfile.CreationTime == minDate)
                {
                    vfile.CreationTime = DateTime.Now;
                }

                e.CreationTime = vfile.CreationTime;

                if (vfile.LastAccessTime == DateTime.MinValue || vfile.LastAccessTime == minDate)
                {
                    vfile.LastAccessTime = DateTime.Now;
                }

                e.LastAccessTime = vfile.LastAccessTime;

                // A missing last-write time falls back to the creation time, which has already
                // been filled in above. For example, a file with no stored times gets the same
                // "now" for creation and last write.
                if (vfile.LastWriteTime == DateTime.MinValue || vfile.LastWriteTime == minDate)
                {
                    vfile.LastWriteTime = vfile.CreationTime;
                }

                e.LastWriteTime = vfile.LastWriteTime;

                e.ChangeTime = vfile.LastWriteTime;

                // Only non-directory entries that are not local get the Offline flag. The
                // VirtualFile's own Attributes stay unchanged, because attribs is a copy of the
                // flag value.
                var attribs = vfile.Attributes;
                if (!vfile.Attributes.HasFlag(FileAttributes.Directory))
                    if (!vfile.Local) attribs |= FileAttributes.Offline;

                // On shares whose ACL type is R, every entry except desktop.ini is reported
                // read-only.
                if (vfile.ManagedShare.ShareAcl.AclType == ACLType.R
                    && vfile.PublicName != "desktop.ini")
                    attribs |= FileAttributes.ReadOnly;

                e.Attributes = Convert.ToUInt32(attribs); // this appears to be the only filed that users see in Windows Explorer - all other things can be filled with default values
                e.Size = vfile.EndOfFile;
                e.AllocationSize = vfile.AllocationSize;
                e.FileId = 0;
                output = e.Logify();
                DebugLogEvent("GetFileInfo", fileName, input, output, "Success", callerOperationId);
            }
            catch (Exception ex)
            {
                // Any failure makes the path look missing to the caller, rather than returning
                // partly filled metadata.
                e.FileExists = false;
                output = e.Logify();
                DebugLogEvent("GetFileInfo", fileName, input, output, $"Failed: {ex.Message}", callerOperationId);
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Get file info failed.");
            }
        }

        /// <summary>
        /// Reports whether a directory has children by asking the directory's Context.
        /// </summary>
        private void CbFsIsDirectoryEmpty(object sender, callback.CBFSConnect.CbfsIsDirectoryEmptyEventArgs e)
        {
            var input = e.Logify();
            var output = string.Empty;
            var callerOperationId = Guid.NewGuid().ToString();
            var fileName = Path.GetFileName(e.DirectoryName);
            DebugLogEvent("IsDirectoryEmpty", fileName, input, "-", "Start", callerOperationId);
            _virtualDriveManager.ResetDriveTimeout();
            VirtualFile vfile = null;
            try
            {
                // IsEmpty is set to false before the lookup, so a directory that is not found, or
                // a failed check, is reported as not empty.
                e.IsEmpty = false; // default
                if (FindVirtualFile(e.DirectoryName, ref vfile))
                {
                    SetParentFolderPath(vfile);
                    e.IsEmpty = vfile.Context.IsEmpty();
                }

                output = e.Logify();
                DebugLogEvent("IsDirectoryEmpty", fileName, input, output, "Success", callerOperationId);
            }
            catch (Exception ex)
            {
                output = e.Logify();
                DebugLogEvent("IsDirectoryEmpty", fileName, input, output, $"Failed: {ex.Message}", callerOperationId);
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Is Directory Empty check failed");
            }
        }

        /// <summary>
        /// Returns at most one directory entry per call. ENUM_INFO.Index stores where the scan
        /// stopped between calls, and the context it lives in is freed by
        /// CbFsCloseDirectoryEnumeration.
        /// </summary>
        private void CbFsEnumerateDirectory(object sender, callback.CBFSConnect.CbfsEnumerateDirectoryEventArgs e)
        {
            var input = e.Logify();
            var output = string.Empty;
            var callerOperationId = Guid.NewGuid().ToString();
            var fileName = Path.GetFileName(e.FileName);
            DebugLogEvent("EnumerateDirectory", fileName, input, "-", "Start", callerOperationId);
            _virtualDriveManager.ResetDriveTimeout();
            VirtualFile vfile = null;
            VirtualFile dir = null;
            try
            {
                var begin = false;
                var requestExactMatch = false;
                e.FileFound = false;
                ENUM_INFO enumInfo = null;
                // Only a '*' switches to pattern matching. A mask such as "a?.txt" is looked up as
                // an exact name.
                requestExactMatch = !e.Mask.Contains("*");

                // If Restart comes as TRUE, then EnumerateDirectory should start
                // the enumeration from the beginning. If Restart is FALSE, then
                // EnumerateDirectory should continue the enumeration from the point 
                // it stopped on the previous call.
                if (e.Restart || e.EnumerationContext == IntPtr.Zero) begin = true;
                // On Restart the old state handle is freed and the context cleared, so the block
                // below builds fresh state for the directory.
                if (e.Restart && e.EnumerationContext != IntPtr.Zero)
                {
                    if (GCHandle.FromIntPtr(e.EnumerationContext).IsAllocated) GCHandle.FromIntPtr(e.EnumerationContext).Free();
                    e.EnumerationContext = IntPtr.Zero;
                }

                // A zero context means a new enumeration. The directory is looked up once, and a
                // GCHandle keeps the ENUM_INFO object alive while only its IntPtr is held in the
                // event's context.
                if (e.EnumerationContext.Equals(IntPtr.Zero))
                {
                    if (!FindVirtualFile(e.DirectoryName, ref dir))
                    {
                        // Can't find directory!
                        e.ResultCode = 2;
                        output = e.Logify();
                        DebugLogEvent("EnumerateDirectory", fileName, input, output, "Exiting because did not find directory", callerOperationId);
                        return;
                    }

                    SetParentFolderPath(dir);
                    enumInfo = new ENUM_INFO();
                    GCHandle gch = GCHandle.Alloc(enumInfo);
                    e.EnumerationContext = GCHandle.ToIntPtr(gch);
                    enumInfo.vfile = dir;
                }
                else
                {
                    // On a continued enumeration the directory comes from the saved state, not
                    // from DirectoryName, so it is not looked up again.
                    enumInfo = (ENUM_INFO)GCHandle.FromIntPtr(e.EnumerationContext).Target;
                    dir = enumInfo.vfile;
                }

                if (begin) 
                {
                    
                    enumInfo.Index = 0;
                    
                }

                // In exact mode the name is fetched directly, without scanning by index.
                if (requestExactMatch)
                {
                    e.FileFound = dir.Context.GetFile(e.Mask, ref vfile);
                }
                else
                {
                    while (true)
                    {
                        e.FileFound = dir.Context.GetFile(enumInfo.Index, ref vfile);
                        if (!e.FileFound)
                        {
                            break;
                        }
                        if (!BetaFunctionAvalible && vfile.PublicName.ToUpper().EndsWith(".IDENTIFIER"))
                        {
                            enumInfo.Index++;
                            e.FileFound = false;
                            vfile = null;
                        }
                        else
                        {
                            if (IsLike(e.Mask, vfile.PublicName))
                            {
                                break;
                            }
                            else
                            {
                                enumInfo.Index++;
                                e.FileFound = false;
                                vfile = null;
                            }
                        }
                    }
                }


                if (e.FileFound) // Filed is Found --> Fill the data for it
                {
                    e.FileName = vfile.PublicName;
                    e.CreationTime = vfile.CreationTime;
                    e.LastAccessTime = vfile.LastAccessTime;
                    e.LastWriteTime = vfile.LastWriteTime;
                    e.Size = vfile.EndOfFile;
                    e.AllocationSize = vfile.AllocationSize;
                    e.FileId = 0;
                    var attribs = vfile.Attributes;
                    // For directories, root-level entries (ParrentId "Root") get the share icon
                    // and synced ones get the sync icon. An icon failure is logged but does not
                    // stop the entry from being returned.
                    if (vfile.Attributes.HasFlag(FileAttributes.Directory))
                    {
                        try
                        {
                            if(vfile.ParrentId == "Root")
                               _folderIconSetter.SetFolderIcon(vfile, IconType.Share);
                            else if (vfile.Sync == SyncType.Sync)
                               _folderIconSetter.SetFolderIcon(vfile, IconType.Sync);
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Enumeration of directory failure.");
                        }
                    }
                    else
                    {
                        // For files, Offline marks entries that are not local. The Device flag
                        // marks locked files in the listing, except for desktop.ini.
                        if (!vfile.Local) attribs = vfile.Attributes | FileAttributes.Offline;
                        if (!vfile.PublicName.Equals("desktop.ini"))
                            if (vfile.IsFileLocked) attribs |= FileAttributes.Device;
                    }

                    if (vfile.ManagedShare.ShareAcl.AclType == ACLType.R 
                        && vfile.PublicName != "desktop.ini")
                        attribs |= FileAttributes.ReadOnly;

                    e.Attributes = Convert.ToUInt32(attribs); // this appears to be the only filed that users see in Windows Explorer - all other things can be filled with default values
                }

                // In exact mode, a call with Index above 0 means this enumeration already returned
                // the name. So the first call returns the match and moves Index to 1, and the next
                // call reports no file.
                enumInfo.ExactMatch = requestExactMatch; // Pass information about exact match name issues to the next call
                if (requestExactMatch)
                    if (enumInfo.Index > 0)
                    {
                        e.FileFound = false;
                    }

                // Index always advances after a successful call, including one that found nothing,
                // so the next call resumes after the returned entry.
                enumInfo.Index++;
                output = e.Logify();
                DebugLogEvent("EnumerateDirectory", fileName, input, output, "Success", callerOperationId);
            }
            catch (Exception ex)
            {
                output = e.Logify();
                DebugLogEvent("EnumerateDirectory", fileName, input, output, $"Failed: {ex.Message}", callerOperationId);
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Directory enumeration failure.");
            }
        }

        /// <summary>
        /// Compares the token of the current Windows session with the one taken from the given
        /// token. It returns 5, the access-denied code used elsewhere in this file, when they
        /// differ, and 0 when they match.
        /// </summary>
        private int ValidateUserToken(IntPtr token)
        {
            var accountToken = WindowsSessionHelper.GetSessionToken();
            var cbfsToken = GetSessionToken(token);
            if (accountToken != cbfsToken)
            {
                return 5;
            }
            else return 0;
        }

        /// <summary>
        /// Turns a wildcard mask into an anchored regex: the mask is escaped, then the escaped "*"
        /// becomes ".*" and the escaped "?" becomes ".". For example, "*.txt" becomes "^.*\.txt$".
        /// Matching uses RegexOptions.IgnoreCase, and a new Regex is built on every call.
        /// </summary>
        public bool IsLike(string pattern, string text, bool caseSensitive = false)
        {
            string regexString = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            Regex regex = new Regex(regexString, RegexOptions.IgnoreCase);
            bool val = regex.IsMatch(text);
            return val;

        }

        /// <summary>
        /// Frees the state handle that CbFsEnumerateDirectory allocated. A zero context means no
        /// state was ever allocated for this enumeration.
        /// </summary>
        private void CbFsCloseDirectoryEnumeration(object sender, callback.CBFSConnect.CbfsCloseDirectoryEnumerationEventArgs e)
        {
            var input = e.Logify();
            var output = string.Empty;
            var callerOperationId = Guid.NewGuid().ToString();
            var fileName = Path.GetFileName(e.DirectoryName);
            DebugLogEvent("CloseDirectoryEnumeration", fileName, input, "-", "Start", callerOperationId);
            _virtualDriveManager.ResetDriveTimeout();
            try
            {
                if (!e.EnumerationContext.Equals(IntPtr.Zero))
                    if (GCHandle.FromIntPtr(e.EnumerationContext).IsAllocated) GCHandle.FromIntPtr(e.EnumerationContext).Free();

                output = e.Logify();
                DebugLogEvent("CloseDirectoryEnumeration", fileName, input, output, "Success", callerOperationId);
            }
            catch (Exception ex)
            {
                output = e.Logify();
                DebugLogEvent("CloseDirectoryEnumeration", fileName, input, output, $"Failed: {ex.Message}", callerOperationId);
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Closing directory enumeration failed.");
            }
        }

        /// <summary>
        /// Records the requested allocation size on the VirtualFile only; no local copy on disk is
        /// touched.
        /// </summary>
        private void CbFsSetAllocationSize(object sender, callback.CBFSConnect.CbfsSetAllocationSizeEventArgs e)
        {
            var input = e.Logify();
            var output = string.Empty;
            var callerOperationId = Guid.NewGuid().ToString();
            var fileName = Path.GetFileName(e.FileName);
            DebugLogEvent("SetAllocationSize", fileName, input, "-", "Start", callerOperationId);
            _virtualDriveManager.ResetDriveTimeout();
            try
            {
                VirtualFile vfile = null;

                // A zero FileContext gets a new context from the path; otherwise the existing one
                // is checked against the path. In both cases the resulting context is stored back
                // on the event and vfile is filled in.
                e.FileContext = e.FileContext.Equals(IntPtr.Zero) ? GetNewFileContext(e.FileName, ref vfile) : GetCorrectFileContext(e.FileContext, e.FileName, ref vfile);

                SetParentFolderPath(vfile);
                vfile.AllocationSize = e.AllocationSize;

                output = e.Logify();
                DebugLogEvent("SetAllocationSize", fileName, input, output, "Success", callerOperationId);
            }
            catch (callback.CBFSConnect.CBFSConnectCustomException ex)
            {
                e.ResultCode = ex.ErrorCode;
                output = e.Logify();
                DebugLogEvent("SetAllocationSize", fileName, input, output, $"Failed cbfs custom: {ex.Message}", callerOperationId);
            }
            catch (Exception ex)
            {
                output = e.Logify();
                DebugLogEvent("SetAllocationSize", fileName, input, output, $"Failed: {ex.Message}", callerOperationId);
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Setting allocation size failed.");
            }
        }

        /// <summary>
        /// Resizes a file. The local copy, if one exists, is resized first and then the virtual
        /// size is updated to the same length.
        /// </summary>
        private void CbFsSetEndOfFile(object sender, callback.CBFSConnect.CbfsSetFileSizeEventArgs e)
        {
            var input = e.Logify();
            var output = string.Empty;
            var callerOperationId = Guid.NewGuid().ToString();
            var fileName = Path.GetFileName(e.FileName);
            DebugLogEvent("SetEndOfFile", fileName, input, "-", "Start", callerOperationId);
            _virtualDriveManager.ResetDriveTimeout();
            try
            {
                VirtualFile vfile = null;

                e.FileContext = e.FileContext.Equals(IntPtr.Zero) ? GetNewFileContext(e.FileName, ref vfile) : GetCorrectFileContext(e.FileContext, e.FileName, ref vfile);

                // The old size is captured before any change, so a truncation to zero can be
                // detected further down.
                var oldSize = vfile.EndOfFile;
                // A locked file is refused with code 5 before either the local copy or the virtual
                // size is changed.
                if (CheckIsFileLocked(vfile))
                {
                    e.ResultCode = 5;
                    output = e.Logify();
                    DebugLogEvent("SetEndOfFile", fileName, input, output, "Exiting because file is locked", callerOperationId);
                    return;
                }

                SetParentFolderPath(vfile);

                // Only a file with a DiskName has a local copy to resize. SetLength grows or
                // shrinks it to exactly e.Size before the virtual size is updated.
                if (vfile.DiskName != null)
                {
                    string path = FilePathD(vfile, false);
                    using (FileStream fs = File.OpenWrite(path))
                    {
                        if (fs.Length < e.Size)
                        {
                            fs.SetLength(e.Size);
                        }
                        else if (fs.Length > e.Size)
                        {
                            fs.SetLength(e.Size);
                        }
                    }
                }
                vfile.EndOfFile = e.Size;
                vfile.ChangeTrigger = true;
                if (!vfile.Attributes.HasFlag(FileAttributes.Directory))
                {
                    // A non-directory whose size drops from a positive value to 0 (for example,
                    // 1200 bytes to 0) gets IsEditing cleared. It also gets an Update journal
                    // entry, unless the file is locked.
                    if (oldSize > 0 && vfile.EndOfFile == 0)
                    {
                        // this is for Word, e.g. it can send 0 size and write that to the file
                        vfile.IsEditing = false;
                        Log.LogInfo($"+++++ Adding update journal for {vfile.PublicName} because its size was set to 0 from another size");
                        if (!CheckIsFileLocked(vfile)) 
                            AddLocalJournalEvent(vfile, ClientJournalEventType.Update);
                    }
                }
                
                output = e.Logify();
                DebugLogEvent("SetEndOfFile", fileName, input, output, "Success", callerOperationId);
            }
            catch (callback.CBFSConnect.CBFSConnectCustomException ex)
            {
                e.ResultCode = ex.ErrorCode;
                output = e.Logify();
                DebugLogEvent("SetEndOfFile", fileName, input, output, $"Failed cbfs custom: {ex.Message}", callerOperationId);
            }
            catch (Exception ex)
            {
                e.ResultCode = 59; //HandlerFailed
                output = e.Logify();
                DebugLogEvent("SetEndOfFile", fileName, input, output, $"Failed: {ex.Message}", callerOperationId);
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Setting end of file failed.");
            }
        }

        /// <summary>
        /// Decides whether a path may be deleted, using the same AreOperationsAllowed check that
        /// DeleteFile applies. Unlike the other handlers, it does not reset the drive timeout.
        /// </summary>
        private void CbFsCanFileBeDeleted(object sender, callback.CBFSConnect.CbfsCanFileBeDeletedEventArgs e)
        {
            var input = e.Logify();
            var output = string.Empty;
            var callerOperationId = Guid.NewGuid().ToString();
            var fileName = Path.GetFileName(e.FileName);
            DebugLogEvent("CanFileBeDeleted", fileName, input, "-", "Start", callerOperationId);
            VirtualFile vfile = null;
            try
            {
                // A path that is not found cannot be deleted, and the same answer is given when
                // the check throws.
                if (!FindVirtualFile(e.FileName, ref vfile))
                {
                    e.CanBeDeleted = false;
                    output = e.Logify();
                    DebugLogEvent("CanFileBeDeleted", fileName, input, output, "Exiting because not found", callerOperationId);
                    return;
                }

                SetParentFolderPath(vfile);
                e.CanBeDeleted = AreOperationsAllowed(vfile.Parent, vfile.PublicName, vfile);

                output = e.Logify();
                DebugLogEvent("CanFileBeDeleted", fileName, input, output, "Success", callerOperationId);
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Checking if file can be deleted failed.");
                e.CanBeDeleted = false;
                output = e.Logify();
                DebugLogEvent("CanFileBeDeleted", fileName, input, output, $"Failed: {ex.Message}", callerOperationId);
            }
        }

        /// <summary>
        /// Does the actual delete for CbFsDeleteFile. When allowed, the file is marked Deleted,
        /// removed from the share's id index by InternalName, unlinked with its local copy removed,
        /// and finally journaled as a Delete. When refused, it throws the custom exception with
        /// code 5, which CbFsDeleteFile copies into ResultCode.
        /// </summary>
        private void DeleteFile(VirtualFile vfile)
        {
            if (AreOperationsAllowed(vfile.Parent, vfile.PublicName, vfile))
            {
                // ChangeTrigger is cleared before deletion, so the file is no longer flagged as
                // changed.
                vfile.ChangeTrigger = false;
                vfile.Deleted = true;
                Log.LogInfo("ELDOS103.1: CbFsDeleteFile");

                vfile.ManagedShare.VFileIdIndex.Remove(vfile.InternalName);
                Remove(vfile);
                AddLocalJournalEvent(vfile, ClientJournalEventType.Delete);
                Log.LogInfo("ELDOS103: {0}", vfile.PublicName);
            }
            else
            {
                DebugLogEvent("DeleteFile", vfile.PublicName, "+", "-", "Throwing access denied custom CBFS exception", "N/A");
                throw new callback.CBFSConnect.CBFSConnectCustomException(5);
            }
        }

        /// <summary>
        /// Applies timestamps and attributes from the caller. Only paths the user may operate on,
        /// on shares whose ACL type is not R, are changed.
        /// </summary>
        private void CbFsSetFileAttributes(object sender, callback.CBFSConnect.CbfsSetFileAttributesEventArgs e)
        {
            var input = e.Logify();
            var output = string.Empty;
            var callerOperationId = Guid.NewGuid().ToString();
            var fileName = Path.GetFileName(e.FileName);
            DebugLogEvent("SetFileAttributes", fileName, input, "-", "Start", callerOperationId);
            _virtualDriveManager.ResetDriveTimeout();
            try
            {
                var attrChange = false;
                VirtualFile vfile = null;
                if (!FindVirtualFile(e.FileName, ref vfile))
                {
                    e.ResultCode = 2; // File not found!
                    output = e.Logify();
                    DebugLogEvent("SetFileAttributes", fileName, input, output, "Exiting because file not found", callerOperationId);
                    return;
                }
                SetParentFolderPath(vfile);
                if (AreOperationsAllowed(vfile.Parent, e.FileName) && vfile.ManagedShare.ShareAcl.AclType != ACLType.R)
                {
                    // Each time is overwritten only when the caller supplied a real value, so
                    // MinValue or the minDate value leaves the stored time unchanged.
                    var date = new DateTime(1601, 1, 1);
                    if (e.CreationTime != DateTime.MinValue && e.CreationTime != date) vfile.CreationTime = e.CreationTime;
                    if (e.LastAccessTime != DateTime.MinValue && e.LastAccessTime != date) vfile.LastAccessTime = e.LastAccessTime;
                    if (e.LastWriteTime != DateTime.MinValue && e.LastWriteTime != date) vfile.LastWriteTime = e.LastWriteTime;

                    // Attributes equal to 0 means the caller is not changing attributes, so only
                    // the timestamps above may change.
                    if (e.Attributes != 0)
                    {
                        var checkAttributes = (FileAttributes)e.Attributes;
                        // NotContentIndexed is removed before comparing, so that flag alone never
                        // counts as a change and is never stored.
                        checkAttributes &= ~FileAttributes.NotContentIndexed;

                        // For .IDENTIFIER files the requested flags are ignored, and the current
                        // flags plus Hidden are used instead.
                        if (vfile.PublicName.ToUpper().EndsWith(".IDENTIFIER"))
                            checkAttributes = vfile.Attributes | FileAttributes.Hidden;

                        if (vfile.Attributes != checkAttributes)
                        {
                            // The Directory flag can never be removed: it is added back, and the
                            // event is logged as an error.
                            if (vfile.Attributes.HasFlag(FileAttributes.Directory))
                            {
                                if (!checkAttributes.HasFlag(FileAttributes.Directory))
                                {
                                    checkAttributes |= FileAttributes.Directory;
                                    Log.LogError(Assembly.GetExecutingAssembly().GetName().Version.ToString(), "Directory lost...?");
                                }
                            }
                            else
                            {
                                // For a locked file other than desktop.ini, the request is
                                // replaced by the current flags plus Device, keeping the lock
                                // marker seen in listings.
                                if (!vfile.PublicName.Equals("desktop.ini"))
                                    if (vfile.IsFileLocked) checkAttributes = vfile.Attributes | FileAttributes.Device;
                            }
                            // attrChange records that a file's ReadOnly flag is being switched on
                            // or off.
                            if (!vfile.Attributes.HasFlag(FileAttributes.Directory)
                                && vfile.Attributes.HasFlag(FileAttributes.ReadOnly)
                                    != checkAttributes.HasFlag(FileAttributes.ReadOnly)) attrChange = true; // write change status is changed

                            // Archive is never stored, even when requested. The request's Archive
                            // bit is still checked below against the original e.Attributes.
                            vfile.Attributes = checkAttributes & ~FileAttributes.Archive;
                            NotifyDriveFile(vfile, 4);
                        }


                        if (((FileAttributes)e.Attributes).HasFlag(FileAttributes.Archive))
                            if (!string.IsNullOrEmpty(vfile.DiskName) && vfile.ChangeTrigger) vfile.LocalDate = DateTime.Now; // This is making copy, e.g. notepad --> 'saves' as same file everytime
                    }

                    output = e.Logify();
                    DebugLogEvent("SetFileAttributes", fileName, input, output, "Success", callerOperationId);
                }
                else
                {
                    // When the change is refused, items whose ParrentId is "Root" and desktop.ini
                    // paths return without any error code and without a Success entry. All other
                    // paths get code 5.
                    if (vfile.ParrentId != "Root" && !e.FileName.ToLower().EndsWith("desktop.ini"))
                    {
                        e.ResultCode = 5; //access denied!
                        output = e.Logify();
                        DebugLogEvent("SetFileAttributes", fileName, input, output, "Exiting because user has no right", callerOperationId);
                    }
                }
            }
            catch (callback.CBFSConnect.CBFSConnectCustomException ex)
            {
                e.ResultCode = ex.ErrorCode;
                output = e.Logify();
                DebugLogEvent("SetFileAttributes", fileName, input, output, $"Failed cbfs custom: {ex.Message}", callerOperationId);
            }
            catch (Exception ex)
            {
                output = e.Logify();
                DebugLogEvent("SetFileAttributes", fileName, input, output, $"Failed: {ex.Message}", callerOperationId);
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Setting file attributes failed");
            }
        }

        /// <summary>
        /// Resolves the path and hands it to DeleteFile. An access refusal arrives as the custom
        /// exception and its code is copied into ResultCode.
        /// </summary>
        private void CbFsDeleteFile(object sender, callback.CBFSConnect.CbfsDeleteFileEventArgs e)
        {
            var input = e.Logify();
            var output = string.Empty;
            var callerOperationId = Guid.NewGuid().ToString();
            var fileName = Path.GetFileName(e.FileName);
            DebugLogEvent("DeleteFile", fileName, input, "-", "Start", callerOperationId);
            _virtualDriveManager.ResetDriveTimeout();
            Log.LogInfo($"CbFsDeleteFile : {e.FileName}");
            try
            {
                VirtualFile vfile = null;

                if (!FindVirtualFile(e.FileName, ref vfile))
                {
                    Log.LogInfo($"CbFsDeleteFile : File not found.");
                    e.ResultCode = 2; // File not found!
                    output = e.Logify();
                    DebugLogEvent("DeleteFile", fileName, input, output, "Exiting because file not found", callerOperationId);
                    return;
                }
                SetParentFolderPath(vfile);
                DeleteFile(vfile);
                // The file context is cleared after a successful delete.
                e.FileContext = IntPtr.Zero;
                DebugLogEvent("DeleteFile", vfile.PublicName, input, "-", "Set FileContext to 0", callerOperationId);
                output = e.Logify();
                DebugLogEvent("DeleteFile", fileName, input, output, "Success", callerOperationId);
            }
            catch (callback.CBFSConnect.CBFSConnectCustomException ex)
            {
                e.ResultCode = ex.ErrorCode;
                output = e.Logify();
                DebugLogEvent("DeleteFile", fileName, input, output, $"Failed cbfs custom: {ex.Message}", callerOperationId);
            }
            catch (Exception ex)
            {
                output = e.Logify();
                DebugLogEvent("DeleteFile", fileName, input, output, $"Failed: {ex.Message}", callerOperationId);
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "ELDOS104: CbFsDeleteFile failed");
            }
        }

        /// <summary>
        /// The parent link is broken before local files are deleted. Any exception is logged and
        /// swallowed, so DeleteFile still goes on to write the Delete journal entry.
        /// </summary>
        private void Remove(VirtualFile virtualFile)
        {
            try
            {
                BreakParentLink(virtualFile);
                DeleteLocalFiles(virtualFile);
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Remove failed.");
            }
        }

        /// <summary>
        /// Only non-directory entries that have a DiskName own a local copy. The metadata file is
        /// deleted right after the data file. An IOException is only logged, while other exceptions
        /// reach Remove's handler.
        /// </summary>
        private void DeleteLocalFiles(VirtualFile virtualFile)
        {
            if (!virtualFile.Attributes.HasFlag(FileAttributes.Directory))
            {
                if (!string.IsNullOrEmpty(virtualFile.DiskName))
                {
                    try
                    {
                        var localDiskPath = FilePathD(virtualFile, false);
                        if (File.Exists(localDiskPath))
                        {
                            File.Delete(localDiskPath);
                            DeleteMetaFile(localDiskPath, virtualFile);
                        }
                    }
                    catch (IOException ex)
                    {
                        Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Local files in use. Cannot delete");
                    }
                }
            }
        }
    }
}
