/*
 * Turns the event-argument objects of the CBFSConnect file-system callbacks into one-line text for
 * logging. Each Logify overload reads a fixed set of the argument's properties and joins them as
 * "Name: value" pairs separated by " - ", ending with the result code. Every overload wraps all of
 * its formatting in a try block. If a property read throws, including the NullReferenceException
 * raised for a null argument, the caller gets that exception's message instead of the log line,
 * and the exception never propagates. The methods keep no state and can be called in any order.
 */
using callback.CBFSConnect;
using System;

namespace OblaRo
{
    public static class CBFSArgsExtensions
    {
        /// <summary>
        /// The mount and unmount overloads log only the result code, so their output is "Result: "
        /// followed by its value.
        /// </summary>
        public static string Logify(this CbfsMountEventArgs args)
        {
            try
            {
                return $"Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                // Only the message is returned, so the exception type and stack are lost. A
                // failure can be told from a normal line only because it lacks the "Result:"
                // field.
                return ex.Message;
            }
        }

        public static string Logify(this CbfsUnmountEventArgs args)
        {
            try
            {
                return $"Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Sector counts are printed as stored, not converted to bytes, in the order available,
        /// total, result.
        /// </summary>
        public static string Logify(this CbfsGetVolumeSizeEventArgs args)
        {
            try
            {
                return $"AvailableSectors: {args.AvailableSectors} - TotalSectors: {args.TotalSectors} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Buffer is interpolated through its ToString, so the text shows whatever that yields for
        /// the buffer's type.
        /// </summary>
        public static string Logify(this CbfsGetVolumeLabelEventArgs args)
        {
            try
            {
                return $"Buffer: {args.Buffer} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Logs the label being set, where the get-label overload above logs the buffer instead.
        /// </summary>
        public static string Logify(this CbfsSetVolumeLabelEventArgs args)
        {
            try
            {
                return $"VolumeLabel: {args.VolumeLabel} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// VolumeId is printed with default formatting, with no padding or radix applied.
        /// </summary>
        public static string Logify(this CbfsGetVolumeIdEventArgs args)
        {
            try
            {
                return $"VolumeId: {args.VolumeId} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// The create and open overloads log the same eleven fields in the same order, so lines
        /// from the two callbacks line up for comparison. Context and info fields appear in their
        /// default string form.
        /// </summary>
        public static string Logify(this CbfsCreateFileEventArgs args)
        {
            try
            {
                return $"FileName: {args.FileName} - Atributes: {args.Attributes} - DesiredAccess: {args.DesiredAccess} - FileContext: {args.FileContext}" +
                        $" - FileInfo: {args.FileInfo} - HandleContext: {args.HandleContext} - HandleInfo: {args.HandleInfo}" +
                        $" - NTCreateDisposition: {args.NTCreateDisposition} - NTDesiredAccess: {args.NTDesiredAccess} - ShareMode: {args.ShareMode}" +
                        $" - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Matches the create overload field for field. Change both formats together to keep their
        /// log lines comparable.
        /// </summary>
        public static string Logify(this CbfsOpenFileEventArgs args)
        {
            try
            {
                return $"FileName: {args.FileName} - Atributes: {args.Attributes} - DesiredAccess: {args.DesiredAccess} - FileContext: {args.FileContext}" +
                        $" - FileInfo: {args.FileInfo} - HandleContext: {args.HandleContext} - HandleInfo: {args.HandleInfo}" +
                        $" - NTCreateDisposition: {args.NTCreateDisposition} - NTDesiredAccess: {args.NTDesiredAccess} - ShareMode: {args.ShareMode}" +
                        $" - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Includes the DeleteFile flag next to the name and contexts, so closes that carry it
        /// stand out in the log.
        /// </summary>
        public static string Logify(this CbfsCloseFileEventArgs args)
        {
            try
            {
                return $"FileName: {args.FileName} - DeleteFile: {args.DeleteFile} - FileContext: {args.FileContext}" +
                        $" - HandleContext: {args.HandleContext} - HandleInfo: {args.HandleInfo} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Logs every timestamp, identity and size field for one file, together with FileExists. A
        /// lookup that reports no file is therefore still traced with its other values.
        /// </summary>
        public static string Logify(this CbfsGetFileInfoEventArgs args)
        {
            try
            {
                return $"FileName: {args.FileName} - AllocationSize: {args.AllocationSize} - ChangeTime: {args.ChangeTime} - CreationTime: {args.CreationTime}" +
                        $" - FileExists: {args.FileExists} - FileId: {args.FileId} - HardLinkCount: {args.HardLinkCount}" +
                        $" - LastAccess: {args.LastAccessTime} - LastWrite: {args.LastWriteTime} - RealFileName: {args.RealFileName}" +
                        $" - ShortFileName: {args.ShortFileName} - Size: {args.Size} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Combines three things in one line: the directory being listed, the enumeration state
        /// (mask, restart flag, contexts) and the entry returned by this call. FileFound tells
        /// whether this call produced an entry at all.
        /// </summary>
        public static string Logify(this CbfsEnumerateDirectoryEventArgs args)
        {
            try
            {
                return $"DirName: {args.DirectoryName} - DirContext: {args.DirectoryContext} - EnumContext: {args.EnumerationContext}" +
                        $" - Attributes: {args.Attributes} - AllocationSize: {args.AllocationSize} - CaseSensitive: {args.CaseSensitive}" +
                        $" - ChangeTime: {args.ChangeTime} - CreationTime: {args.CreationTime} - FileFound: {args.FileFound}" +
                        $" - FileId: {args.FileId} - FileName: {args.FileName} - HandleContext: {args.HandleContext}" +
                        $" - HandleInfo: {args.HandleInfo} - LastAccess: {args.LastAccessTime} - LastWrite: {args.LastWriteTime}" +
                        $" - Mask: {args.Mask} - ReparseTag: {args.ReparseTag} - Restart: {args.Restart} - ShortFileName: {args.ShortFileName}" +
                        $" - Size: {args.Size} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Logs only the identifiers that tie this close to the enumeration it ends.
        /// </summary>
        public static string Logify(this CbfsCloseDirectoryEnumerationEventArgs args)
        {
            try
            {
                return $"DirName: {args.DirectoryName} - DirContext: {args.DirectoryContext} - EnumContext: {args.EnumerationContext} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// The allocation-size and file-size overloads differ only in which size they print, so the
        /// two kinds of resize can be told apart in the log.
        /// </summary>
        public static string Logify(this CbfsSetAllocationSizeEventArgs args)
        {
            try
            {
                return $"FileName: {args.FileName} - AllocationSize: {args.AllocationSize} - FileContext: {args.FileContext} - HandleContext: {args.HandleContext} - HandleInfo: {args.HandleInfo} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        public static string Logify(this CbfsSetFileSizeEventArgs args)
        {
            try
            {
                return $"FileName: {args.FileName} - Size: {args.Size} - FileContext: {args.FileContext} - HandleContext: {args.HandleContext} - HandleInfo: {args.HandleInfo} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Logs every attribute and time field passed with the call, whether or not the callback
        /// applies it.
        /// </summary>
        public static string Logify(this CbfsSetFileAttributesEventArgs args)
        {
            try
            {

                return $"FileName: {args.FileName} - Attributes: {args.Attributes} - ChangeTime: {args.ChangeTime} - CreationTime: {args.CreationTime} - FileContext: {args.FileContext} - HandleContext: {args.HandleContext} - HandleInfo: {args.HandleInfo} - LastAccessTime: {args.LastAccessTime} - LastWriteTime: {args.LastWriteTime} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Logs CanBeDeleted as it holds when Logify runs. Calling this after the handler sets the
        /// flag therefore records the decision.
        /// </summary>
        public static string Logify(this CbfsCanFileBeDeletedEventArgs args)
        {
            try
            {                
                return $"FileName: {args.FileName} - CanBeDelete: {args.CanBeDeleted} - FileContext: {args.FileContext} - HandleContext: {args.HandleContext} - HandleInfo: {args.HandleInfo} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Logs only the name and file context, since no handle fields are read here.
        /// </summary>
        public static string Logify(this CbfsDeleteFileEventArgs args)
        {
            try
            {
                return $"FileName: {args.FileName} - FileContext: {args.FileContext} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Logs both the old and the new name, so a rename or move is fully described in one line.
        /// </summary>
        public static string Logify(this CbfsRenameOrMoveFileEventArgs args)
        {
            try
            {
                return $"FileName: {args.FileName} - NewFileName: {args.NewFileName} - FileContext: {args.FileContext} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Logs the requested and actual byte counts next to Position, so a short read shows as
        /// BytesRead below BytesToRead.
        /// </summary>
        public static string Logify(this CbfsReadFileEventArgs args)
        {
            try
            {
                return $"FileName: {args.FileName} - Buffer: {args.Buffer} - BytesToRead: {args.BytesToRead} - BytesRead: {args.BytesRead} - FileContext: {args.FileContext} - HandleContext: {args.HandleContext} - HandleInfo: {args.HandleInfo} - Position: {args.Position} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// Like the read overload: a short write shows as BytesWritten below BytesToWrite at the
        /// given Position.
        /// </summary>
        public static string Logify(this CbfsWriteFileEventArgs args)
        {
            try
            {
                return $"FileName: {args.FileName} - Buffer: {args.Buffer} - BytesToWrite: {args.BytesToWrite} - BytesWritten: {args.BytesWritten} - FileContext: {args.FileContext} - HandleContext: {args.HandleContext} - HandleInfo: {args.HandleInfo} - Position: {args.Position} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        /// <summary>
        /// IsEmpty is logged as it holds when called. Logging before the handler sets it shows its
        /// initial value.
        /// </summary>
        public static string Logify(this CbfsIsDirectoryEmptyEventArgs args)
        {
            try
            {
                return $"DirName: {args.DirectoryName} - DirContext: {args.DirectoryContext} - IsEmpty: {args.IsEmpty} - Result: {args.ResultCode}";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
