/*
 * Publishes structured ETW events through one EventSource, exposed as the ICoreTrace singleton.
 * The events cover a virtual file system's callbacks, local and file journal processing, and older
 * severity-based trace messages. Scoped interface methods write a Start event and return an
 * IDisposable whose disposal writes the matching Stop event, while Result and one-shot methods
 * write a single Info event. Each interface method flattens its arguments (callback event args,
 * VirtualFile, ManagedShare, journal objects) into plain payload fields, replaces missing values
 * with fixed defaults, and calls a private [Event] method that passes them to WriteEvent under a
 * matching ID. Keywords split the events into legacy, file system and journal groups, so a
 * listener can enable each group and level separately.
 */
using System;
using System.Diagnostics.Tracing;
using System.IO;
using callback.CBFSConnect;
using Common;

namespace OblaRo.Tracing
{
    // ETW tracing and legacy tracing in one place.
    // Tracing is separated in keywords : legacy traces, file system code path and journal manipulation.
    [EventSource(Name = "IxreVex-Core")]
    internal class CoreEventSource : EventSource, ICoreTrace
    {
        /// <summary>
        /// Pairs a Start event with its Stop. The owning interface method writes Start first, then
        /// wraps the Stop writer in this object, so a caller's using block writes Stop when the
        /// block exits, including exits through an exception. Each Dispose call invokes the action
        /// again, so disposing twice writes the Stop event twice.
        /// </summary>
        private class ScopedTrace : IDisposable
        {
            /// <summary>
            /// Bound to one of the private Stop event methods. It takes no arguments because every
            /// Stop event in this class has an empty payload.
            /// </summary>
            private readonly Action _endTraceAction;

            public ScopedTrace(Action endTraceAction)
            {
                // Every caller in this class passes a method group, and converting a method group
                // always yields a non-null delegate, so the field is never null.
                _endTraceAction = endTraceAction;
            }

            /// <summary>
            /// Explicit implementation, so Dispose is reached only through the IDisposable returned
            /// by the scoped trace methods, usually by a using statement.
            /// </summary>
            void IDisposable.Dispose()
            {
                // Writes the Stop event on the disposing thread. There is no IsEnabled check here;
                // the Stop method's own WriteEvent call decides whether anything is emitted.
                _endTraceAction.Invoke();
            }
        }

        // ETW Trace Constants
        private static class EventIds
        {
            // LogAlways
            public const int LEGACY_TRACE_LOG_ALWAYS = 1;

            // Critical
            public const int LEGACY_TRACE_CRITICAL = 2;

            // Error
            public const int LEGACY_TRACE_ERROR = 3;

            // Warning
            public const int LEGACY_TRACE_WARNING = 4;

            // Informational
            public const int LEGACY_TRACE_INFORMATIONAL = 5;

            // Verbose
            public const int LEGACY_TRACE_VERBOSE = 6;

            // Tracing support for FILE_SYSTEM_TRACE events.

            // Callback_Mount:
            public const int FS_MOUNT_START = 7;

            /// <summary>
            /// Event IDs are grouped per callback as Start, an optional result Info, then Stop.
            /// Each value appears twice, in its [Event] attribute and as the first WriteEvent
            /// argument, so both places must change together.
            /// </summary>
            public const int FS_MOUNT_STOP = 8;

            // Callback_Unmount:
            public const int FS_UNMOUNT_START = 9;

            /// <summary>
            /// Mount and unmount pair only a Start and a Stop, with no result event and no payload
            /// on either.
            /// </summary>
            public const int FS_UNMOUNT_STOP = 10;

            // Callback_GetVolumeSize:
            public const int FS_GET_VOLUME_SIZE_START = 11;

            /// <summary>
            /// Info event written between Start and Stop with the reported sector counts. It is
            /// Informational, while its Start and Stop are Verbose, so an Informational session
            /// sees the result without the surrounding pair.
            /// </summary>
            public const int FS_GET_VOLUME_SIZE = 12;
            /// <summary>
            /// Closes the volume size scope. The ID follows the result ID, not the Start ID,
            /// because the result is numbered in the middle of the group.
            /// </summary>
            public const int FS_GET_VOLUME_SIZE_STOP = 13;

            // Callback_GetVolumeLabel:
            public const int FS_GET_VOLUME_LABEL_START = 14;

            /// <summary>
            /// Label result event; the label string is its only payload field.
            /// </summary>
            public const int FS_GET_VOLUME_LABEL = 15;
            public const int FS_GET_VOLUME_LABEL_STOP = 16;

            // Callback_SetVolumeLabel:
            // MessageInformational Only
            public const int FS_SET_VOLUME_LABEL_START = 17;

            /// <summary>
            /// Setting the label has no result ID. The label being set travels on the Start event
            /// instead.
            /// </summary>
            public const int FS_SET_VOLUME_LABEL_STOP = 18;

            // Callback_GetVolumeId:
            public const int FS_GET_VOLUME_ID_START = 19;

            /// <summary>
            /// Volume id result, carrying one int.
            /// </summary>
            public const int FS_GET_VOLUME_ID = 20;
            public const int FS_GET_VOLUME_ID_STOP = 21;

            // Callback_CreateFile:
            // MessageInformational Only
            public const int FS_CREATE_FILE_START = 22;

            /// <summary>
            /// Create file has only a Start and a Stop. The name, access, attributes and share mode
            /// travel on the Start event.
            /// </summary>
            public const int FS_CREATE_FILE_STOP = 23;

            // Callback_OpenFile:
            // MessageInformational Only
            public const int FS_OPEN_FILE_START = 24;

            /// <summary>
            /// Open file also has no result event. Its Start carries seven fields, including the
            /// file and handle context pointers.
            /// </summary>
            public const int FS_OPEN_FILE_STOP = 25;

            // Callback_CloseFile:
            // MessageInformational Only
            public const int FS_CLOSE_FILE_START = 26;

            /// <summary>
            /// The close file Start carries the name, the file context, a delete flag and the
            /// handle context.
            /// </summary>
            public const int FS_CLOSE_FILE_STOP = 27;

            // Callback_GetFileInfo:
            // MessageInformational Only
            public const int FS_GET_FILE_INFO_START = 28;

            /// <summary>
            /// Result event for file info, carrying fifteen fields between the Start and Stop of
            /// the same task.
            /// </summary>
            public const int FS_GET_FILE_INFO = 29;
            public const int FS_GET_FILE_INFO_STOP = 30;

            // Callback_EnumerateDirectory:
            public const int FS_ENUMERATE_DIRECTORY_START = 31;

            /// <summary>
            /// Info event for one enumeration result. It carries twenty-one fields describing the
            /// directory, the entry found, and the entry's times, sizes and attributes.
            /// </summary>
            public const int FS_ENUMERATE_DIRECTORY = 32;
            public const int FS_ENUMERATE_DIRECTORY_STOP = 33;

            // Callback_CloseDirectoryEnumeration:
            public const int FS_CLOSE_DIRECTORY_ENUMERATION_START = 34;

            /// <summary>
            /// Closing a directory enumeration has only a Start and a Stop.
            /// </summary>
            public const int FS_CLOSE_DIRECTORY_ENUMERATION_STOP = 35;

            // Callback_SetAllocationSize:
            // MessageInformational Only
            public const int FS_SET_ALLOCATION_SIZE_START = 36;

            /// <summary>
            /// Allocation size changes record only a Start and a Stop; the new size is on the Start
            /// event.
            /// </summary>
            public const int FS_SET_ALLOCATION_SIZE_STOP = 37;

            // Callback_SetEndOfFile:
            // MessageInformational Only
            public const int FS_SET_END_OF_FILE_START = 38;

            /// <summary>
            /// End-of-file changes also record only a Start and a Stop; the new size is on the
            /// Start event.
            /// </summary>
            public const int FS_SET_END_OF_FILE_STOP = 39;

            // Callback_SetFileAttributes:
            // MessageInformational Only
            public const int FS_SET_FILE_ATTRIBUTES_START = 40;

            /// <summary>
            /// Attribute changes carry the times and attributes on the Start event and have no
            /// result event.
            /// </summary>
            public const int FS_SET_FILE_ATTRIBUTES_STOP = 41;

            // Callback_CanFileBeDeleted:
            // MessageInformational Only
            public const int FS_CAN_FILE_BE_DELETED_START = 42;

            /// <summary>
            /// Info event recording the delete decision together with the file's five name fields.
            /// </summary>
            public const int FS_CAN_FILE_BE_DELETED = 43;
            public const int FS_CAN_FILE_BE_DELETED_STOP = 44;

            // Callback_DeleteFile:
            // MessageInformational Only
            public const int FS_DELETE_FILE_START = 45;

            /// <summary>
            /// Info event naming the file that was deleted. It carries only the five name fields.
            /// </summary>
            public const int FS_DELETE_FILE = 46;
            public const int FS_DELETE_FILE_STOP = 47;

            // Callback_RenameOrMoveFile:
            // MessageInformational Only
            public const int FS_RENAME_OR_MOVE_FILE_START = 48;

            /// <summary>
            /// The rename result records both the file and the target directory names, ten strings
            /// in all.
            /// </summary>
            public const int FS_RENAME_OR_MOVE_FILE = 49;
            public const int FS_RENAME_OR_MOVE_FILE_STOP = 50;

            // Callback_ReadFile:
            // MessageInformational Only
            public const int FS_READ_FILE_START = 51;

            /// <summary>
            /// Read result; the count of bytes read is an int.
            /// </summary>
            public const int FS_READ_FILE = 52;
            public const int FS_READ_FILE_STOP = 53;

            // Callback_WriteFile:
            // MessageInformational Only
            public const int FS_WRITE_FILE_START = 54;

            /// <summary>
            /// Write result; the count of bytes written is a long, unlike the read result's int.
            /// </summary>
            public const int FS_WRITE_FILE = 55;
            public const int FS_WRITE_FILE_STOP = 56;

            // Callback_IsDirectoryEmpty:
            // MessageInformational Only
            public const int FS_IS_DIRECTORY_EMPTY_START = 57;

            /// <summary>
            /// Directory-empty result, carrying the directory's five names and the boolean outcome.
            /// </summary>
            public const int FS_IS_DIRECTORY_EMPTY = 58;
            public const int FS_IS_DIRECTORY_EMPTY_STOP = 59;

            // CbFs_VirtualFileHandle_Alloc
            // Informational only
            public const int FS_VIRTUAL_FILE_HANDLE_ALLOC = 90;

            // CbFs_VirtualFileHandle_Free
            // Informational only
            public const int FS_VIRTUAL_FILE_HANDLE_FREE = 91;

            // Error
            public const int FS_ERROR = 92;

            // Tracing support for JOURNAL_TRACE events
            public const int JOURNAL_COMPILE_START = 100;
            /// <summary>
            /// Journal IDs begin at 100, above the file system block. Each Start and Stop pair sits
            /// on consecutive numbers.
            /// </summary>
            public const int JOURNAL_COMPILE_STOP = 101;

            /// <summary>
            /// Add-local-journal pair. Only its Start carries data, describing the file and the
            /// journal type.
            /// </summary>
            public const int JOURNAL_ADD_LOCAL_JOURNAL_START = 102;
            public const int JOURNAL_ADD_LOCAL_JOURNAL_STOP = 103;

            /// <summary>
            /// Send-local-journal Start, carrying only the managed share id.
            /// </summary>
            public const int JOURNAL_SEND_LOCAL_JOURNAL_START = 104;
            /// <summary>
            /// Per-journal Info event written inside the send scope. It has no Start or Stop of its
            /// own, so it can be written many times between 104 and 106.
            /// </summary>
            public const int JOURNAL_SEND_LOCAL_JOURNAL_INFO = 105;
            public const int JOURNAL_SEND_LOCAL_JOURNAL_STOP = 106;

            /// <summary>
            /// Send-file-journal pair. Only its Start carries the file and transmit details.
            /// </summary>
            public const int JOURNAL_SEND_FILE_JOURNAL_START = 107;
            public const int JOURNAL_SEND_FILE_JOURNAL_STOP = 108;
        }

        /// <summary>
        /// Keyword values are single bits, so a listener combines them into one mask. For example,
        /// a mask of 3 (1|2) enables legacy and file system events but not journals, and a mask of
        /// 6 (2|4) enables file system and journal events. A further keyword would take the next
        /// free bit, 8.
        /// </summary>
        public static class Keywords
        {
            /// <summary>
            /// Used only by the six legacy severity events and by the two legacy enablement checks.
            /// </summary>
            public const EventKeywords LEGACY_TRACE = (EventKeywords) 1;
            /// <summary>
            /// Carried by every FS_ event method except FS_Error, which declares no keyword.
            /// </summary>
            public const EventKeywords FILE_SYSTEM = (EventKeywords) 2;
            /// <summary>
            /// Carried by all nine journal events, the Start, Stop and Info events of compile, add,
            /// send and send-file.
            /// </summary>
            public const EventKeywords JOURNALS = (EventKeywords) 4;
        }

        /// <summary>
        /// Each task groups the Start, Info and Stop events of one operation, so tools can pair a
        /// Start with the Stop that shares its task and opcode sequence.
        /// </summary>
        public static class Tasks
        {
            // File system task flows
            public const EventTask FS_MOUNT = (EventTask) 1;
            /// <summary>
            /// Task numbers match the callback order of the Start IDs, one task per callback.
            /// </summary>
            public const EventTask FS_UNMOUNT = (EventTask) 2;
            public const EventTask FS_GET_VOLUME_SIZE = (EventTask) 3;
            public const EventTask FS_GET_VOLUME_LABEL = (EventTask) 4;
            public const EventTask FS_SET_VOLUME_LABEL = (EventTask) 5;
            public const EventTask FS_GET_VOLUME_ID = (EventTask) 6;
            /// <summary>
            /// Tasks from here on cover per-file callbacks, whose Start events are mostly
            /// Informational rather than Verbose.
            /// </summary>
            public const EventTask FS_CREATE_FILE = (EventTask) 7;
            public const EventTask FS_OPEN_FILE = (EventTask) 8;
            public const EventTask FS_CLOSE_FILE = (EventTask) 9;
            public const EventTask FS_GET_FILE_INFO = (EventTask) 10;
            /// <summary>
            /// Shared by the enumeration Start, the per-entry Info and the Stop events, which are
            /// all Verbose.
            /// </summary>
            public const EventTask FS_ENUMERATE_DIRECTORY = (EventTask) 11;
            public const EventTask FS_CLOSE_DIRECTORY_ENUMERATION = (EventTask) 12;
            public const EventTask FS_SET_ALLOCATION_SIZE = (EventTask) 13;
            public const EventTask FS_SET_END_OF_FILE = (EventTask) 14;
            public const EventTask FS_SET_FILE_ATTRIBUTES = (EventTask) 15;
            public const EventTask FS_CAN_FILE_BE_DELETED = (EventTask) 16;
            public const EventTask FS_DELETE_FILE = (EventTask) 17;
            public const EventTask FS_RENAME_OR_MOVE_FILE = (EventTask) 18;
            public const EventTask FS_READ_FILE = (EventTask) 19;
            public const EventTask FS_WRITE_FILE = (EventTask) 20;
            public const EventTask FS_IS_DIRECTORY_EMPTY = (EventTask) 21;
            /// <summary>
            /// Shared by the handle alloc and free events. They are told apart by event ID and
            /// message, not by opcode, since both use Info.
            /// </summary>
            public const EventTask FS_HANDLE_OPERATION = (EventTask) 22;
            /// <summary>
            /// Used only by the error event, which has no Start or Stop partner.
            /// </summary>
            public const EventTask FS_ERROR = (EventTask) 23;
            
            // Journal task flows
            public const EventTask JOURNAL_COMPILE = (EventTask) 30;
            /// <summary>
            /// Journal tasks continue at 30, separate from the file system range 1 to 23.
            /// JOURNAL_SEND also groups the per-journal Info event written inside the send scope.
            /// </summary>
            public const EventTask JOURNAL_ADD = (EventTask) 31;
            public const EventTask JOURNAL_SEND = (EventTask) 32;
            public const EventTask JOURNAL_SENDFILE = (EventTask) 33;
        }

        /// <summary>
        /// Substituted for every null string argument before WriteEvent. Each string payload field
        /// therefore holds text, and a missing value shows up as this marker in rendered messages.
        /// </summary>
        private const string NullStr = "<null>";

        /// <summary>
        /// Verbose level with no payload, so it is enabled only for sessions that request Verbose
        /// with the FILE_SYSTEM keyword. The method is private but still defines an event, because
        /// EventSource treats each method of the class without [NonEvent] as an event.
        /// </summary>
        [Event(
            EventIds.FS_MOUNT_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_MOUNT,
            Message = "File system drive mount.")]
        private void FS_Callback_Mount_Start()
        {
            // The WriteEvent(int) overload checks enablement itself, so an event without a payload
            // needs no IsEnabled guard.
            WriteEvent(EventIds.FS_MOUNT_START);
        }

        /// <summary>
        /// Same task as the mount Start but with the Stop opcode, which lets a trace viewer match
        /// the two and measure the callback's duration.
        /// </summary>
        [Event(
            EventIds.FS_MOUNT_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_MOUNT,
            Message = "File system drive mount done.")]
        private void FS_Callback_Mount_Stop()
        {
            // Reached only through the ScopedTrace returned by the mount interface method.
            WriteEvent(EventIds.FS_MOUNT_STOP);
        }

        /// <summary>
        /// Unmount follows the same no-payload Verbose pattern as mount.
        /// </summary>
        [Event(
            EventIds.FS_UNMOUNT_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_UNMOUNT,
            Message = "File system drive unmount.")]
        private void FS_Callback_Unmount_Start()
        {
            // Written before the disposable is created by the unmount interface method.
            WriteEvent(EventIds.FS_UNMOUNT_START);
        }

        [Event(
            EventIds.FS_UNMOUNT_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_UNMOUNT,
            Message = "File system drive unmount done.")]
        private void FS_Callback_Unmount_Stop()
        {
            WriteEvent(EventIds.FS_UNMOUNT_STOP);
        }

        /// <summary>
        /// Volume size Start and Stop are Verbose, one level below the Informational result event
        /// of the same task.
        /// </summary>
        [Event(
            EventIds.FS_GET_VOLUME_SIZE_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_GET_VOLUME_SIZE,
            Message = "File system query volume size start.")]
        private void FS_Callback_GetVolumeSize_Start()
        {
            WriteEvent(EventIds.FS_GET_VOLUME_SIZE_START);
        }

        /// <summary>
        /// Ends the volume size scope opened by the Start event above.
        /// </summary>
        [Event(
            EventIds.FS_GET_VOLUME_SIZE_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_GET_VOLUME_SIZE,
            Message = "File system query volume size stop.")]
        private void FS_Callback_GetVolumeSize_Stop()
        {
            WriteEvent(EventIds.FS_GET_VOLUME_SIZE_STOP);
        }

        /// <summary>
        /// Message placeholders index the payload in parameter order: {0} is the drive, {1} the
        /// total sectors and {2} the free sectors. A call with ("E", 2048, 512) renders "Volume
        /// size : 2048 sectors (512 free). Config drive : E".
        /// </summary>
        [Event(
            EventIds.FS_GET_VOLUME_SIZE,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Info,
            Task = Tasks.FS_GET_VOLUME_SIZE,
            Message = "Volume size : {1} sectors ({2} free). Config drive : {0}")]
        private void FS_Callback_GetVolumeSize_Result(
            string configDriveLetter,
            long totalNumberOfSectors,
            long numberOfFreeSectors)
        {
            // Guarded because a string followed by two longs has no typed WriteEvent overload. The
            // call goes to the params object[] overload, which boxes each value and allocates an
            // array; the check skips that cost when no session wants Informational file system
            // events.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(EventIds.FS_GET_VOLUME_SIZE,
                    configDriveLetter ?? NullStr,
                    totalNumberOfSectors,
                    numberOfFreeSectors);
        }

        /// <summary>
        /// Label query Start, Verbose like the other get-volume Start events.
        /// </summary>
        [Event(
            EventIds.FS_GET_VOLUME_LABEL_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_GET_VOLUME_LABEL,
            Message = "File system query volume label start.")]
        private void FS_Callback_GetVolumeLabel_Start()
        {
            WriteEvent(EventIds.FS_GET_VOLUME_LABEL_START);
        }

        /// <summary>
        /// Label query Stop, Verbose like its Start.
        /// </summary>
        [Event(
            EventIds.FS_GET_VOLUME_LABEL_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_GET_VOLUME_LABEL,
            Message = "File system query volume label stop.")]
        private void FS_Callback_GetVolumeLabel_Stop()
        {
            WriteEvent(EventIds.FS_GET_VOLUME_LABEL_STOP);
        }

        /// <summary>
        /// Informational result inside a Verbose Start and Stop pair. An Informational session
        /// records the label without the pair.
        /// </summary>
        [Event(
            EventIds.FS_GET_VOLUME_LABEL,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Info,
            Task = Tasks.FS_GET_VOLUME_LABEL,
            Message = "Volume label : {0}")]
        private void FS_Callback_GetVolumeLabel_Result(string volumeLabel)
        {
            // Unguarded because WriteEvent(int, string) is a typed overload that returns early
            // when the source is disabled. The only work done here is the null coalescing.
            WriteEvent(EventIds.FS_GET_VOLUME_LABEL, volumeLabel ?? NullStr);
        }

        /// <summary>
        /// Unlike the get-volume events, both set-label events are Informational, the same level as
        /// the per-file operations.
        /// </summary>
        [Event(
            EventIds.FS_SET_VOLUME_LABEL_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_SET_VOLUME_LABEL,
            Message = "File system set volume label start : {0}")]
        private void FS_Callback_SetVolumeLabel_Start(string volumeLabel)
        {
            // A null label becomes the marker, so the rendered message still has text after the
            // colon.
            WriteEvent(EventIds.FS_SET_VOLUME_LABEL_START, volumeLabel ?? NullStr);
        }

        [Event(
            EventIds.FS_SET_VOLUME_LABEL_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_SET_VOLUME_LABEL,
            Message = "File system set volume label stop.")]
        private void FS_Callback_SetVolumeLabel_Stop()
        {
            // Stop without payload. The label is recorded only on the Start event.
            WriteEvent(EventIds.FS_SET_VOLUME_LABEL_STOP);
        }

        /// <summary>
        /// Volume id Start, Verbose and without payload.
        /// </summary>
        [Event(
            EventIds.FS_GET_VOLUME_ID_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_GET_VOLUME_ID,
            Message = "File system query volume id start.")]
        private void FS_Callback_GetVolumeId_Start()
        {
            WriteEvent(EventIds.FS_GET_VOLUME_ID_START);
        }

        /// <summary>
        /// Volume id Stop, Verbose and without payload.
        /// </summary>
        [Event(
            EventIds.FS_GET_VOLUME_ID_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_GET_VOLUME_ID,
            Message = "File system query volume id stop.")]
        private void FS_Callback_GetVolumeId_Stop()
        {
            WriteEvent(EventIds.FS_GET_VOLUME_ID_STOP);
        }

        /// <summary>
        /// The int result renders directly into the message, for example "Volume Id : 42" for 42.
        /// </summary>
        [Event(
            EventIds.FS_GET_VOLUME_ID,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Info,
            Task = Tasks.FS_GET_VOLUME_ID,
            Message = "Volume Id : {0}")]
        private void FS_Callback_GetVolumeId_Result(int volumeId)
        {
            // Goes through the typed WriteEvent(int, int) overload, so it needs no guard.
            WriteEvent(EventIds.FS_GET_VOLUME_ID, volumeId);
        }

        /// <summary>
        /// Enum payloads keep their .NET types so the manifest can describe them. The interface
        /// method casts raw ints to FileAccess, FileAttributes and FileShare before calling here.
        /// </summary>
        [Event(
            EventIds.FS_CREATE_FILE_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_CREATE_FILE,
            Message = "Create file start : {0} ({1}, {2}, {3})")]
        private void FS_Callback_CreateFile_Start(
            string fileName,
            FileAccess desiredAccess,
            FileAttributes fileAttributes,
            FileShare shareMode)
        {
            // Four mixed arguments go to the object[] overload. The guard avoids boxing them and
            // allocating the array when nobody listens.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_CREATE_FILE_START,
                    fileName ?? NullStr,
                    desiredAccess,
                    fileAttributes,
                    shareMode);
        }

        /// <summary>
        /// Create file Stop, written when the create scope is disposed.
        /// </summary>
        [Event(
            EventIds.FS_CREATE_FILE_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_CREATE_FILE,
            Message = "Create file end.")]
        private void FS_Callback_CreateFile_Stop()
        {
            WriteEvent(EventIds.FS_CREATE_FILE_STOP);
        }

        /// <summary>
        /// The message renders only fields 0 to 3. Fields 4 to 6, the file info name and both
        /// context pointers, are recorded in the payload but not shown in the text.
        /// </summary>
        [Event(
            EventIds.FS_OPEN_FILE_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_OPEN_FILE,
            Message = "Open file start : {0} ({1}, {2}, {3})")]
        private void FS_Callback_OpenFile_Start(
            string fileName,
            FileAccess desiredAccess,
            FileAttributes fileAttributes,
            FileShare shareMode,
            string fileInfoName,
            IntPtr fileInfoCtx,
            IntPtr handleInfoCtx)
        {
            // Seven boxed arguments when enabled; the IntPtr values are recorded as pointer-sized
            // numbers.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_OPEN_FILE_START,
                    fileName ?? NullStr,
                    desiredAccess,
                    fileAttributes,
                    shareMode,
                    fileInfoName ?? NullStr,
                    fileInfoCtx,
                    handleInfoCtx);
        }

        /// <summary>
        /// Open file Stop, written when the open scope is disposed.
        /// </summary>
        [Event(
            EventIds.FS_OPEN_FILE_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_OPEN_FILE,
            Message = "Open file end.")]
        private void FS_Callback_OpenFile_Stop()
        {
            WriteEvent(EventIds.FS_OPEN_FILE_STOP);
        }

        /// <summary>
        /// Placeholders {1} to {3} render the file context, the delete flag and the handle context
        /// after the name.
        /// </summary>
        [Event(
            EventIds.FS_CLOSE_FILE_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_CLOSE_FILE,
            Message = "Close file start : {0} ({1}, {2}, {3})")]
        private void FS_Callback_CloseFile_Start(
            string fileInfoName,
            IntPtr fileInfoCtx,
            bool fileInfoDeleteFile,
            IntPtr handleInfoCtx)
        {
            // Guarded for the same object[] boxing cost as the other multi-field Start events.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_CLOSE_FILE_START,
                    fileInfoName ?? NullStr,
                    fileInfoCtx,
                    fileInfoDeleteFile,
                    handleInfoCtx);
        }

        /// <summary>
        /// Close file Stop, without payload.
        /// </summary>
        [Event(
            EventIds.FS_CLOSE_FILE_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_CLOSE_FILE,
            Message = "Close file end.")]
        private void FS_Callback_CloseFile_Stop()
        {
            WriteEvent(EventIds.FS_CLOSE_FILE_STOP);
        }

        /// <summary>
        /// This Start carries only the file name; the file details follow in the Result event of
        /// the same task.
        /// </summary>
        [Event(
            EventIds.FS_GET_FILE_INFO_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_GET_FILE_INFO,
            Message = "Get file info start : {0}")]
        private void FS_Callback_GetFileInfo_Start(string fileName)
        {
            // Typed string overload, so it needs no guard.
            WriteEvent(EventIds.FS_GET_FILE_INFO_START, fileName ?? NullStr);
        }

        [Event(
            EventIds.FS_GET_FILE_INFO_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_GET_FILE_INFO,
            Message = "Get file info end.")]
        private void FS_Callback_GetFileInfo_Stop()
        {
            // Closes the file info scope after any Result event.
            WriteEvent(EventIds.FS_GET_FILE_INFO_STOP);
        }

        /// <summary>
        /// The message {3} ({0}) : {4} renders the public name, then the internal name in
        /// parentheses, then the share id. The other twelve fields are payload only.
        /// </summary>
        [Event(
            EventIds.FS_GET_FILE_INFO,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Info,
            Task = Tasks.FS_GET_FILE_INFO,
            Message = "File info : {3} ({0}) : {4}")]
        private void FS_Callback_GetFileInfo_Result(
            string virtualFileInternalName,
            string virtualFileDiskName,
            string virtualFileUploadName,
            string virtualFilePublicName,
            string virtualFileShareId,
            bool fileExists,
            DateTime creationTime,
            DateTime lastAccessTime,
            DateTime lastWriteTime,
            long endOfFile,
            long allocationSize,
            long fileIdQuad,
            FileAttributes fileAttributes,
            string shortFileName,
            string realFileName)
        {
            // Boxes all fifteen values when enabled. Only the seven strings need null coalescing;
            // the bool, DateTimes, longs and attributes are value types and are recorded as
            // passed.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_GET_FILE_INFO,
                    virtualFileInternalName ?? NullStr,
                    virtualFileDiskName ?? NullStr,
                    virtualFileUploadName ?? NullStr,
                    virtualFilePublicName ?? NullStr,
                    virtualFileShareId ?? NullStr,
                    fileExists,
                    creationTime,
                    lastAccessTime,
                    lastWriteTime,
                    endOfFile,
                    allocationSize,
                    fileIdQuad,
                    fileAttributes,
                    shortFileName ?? NullStr,
                    realFileName ?? NullStr);
        }

        /// <summary>
        /// All enumeration events are Verbose, so a session at Informational sees no enumeration
        /// traffic even with the FILE_SYSTEM keyword.
        /// </summary>
        [Event(
            EventIds.FS_ENUMERATE_DIRECTORY_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_ENUMERATE_DIRECTORY,
            Message = "Start enumerate directory : {0}")]
        private void FS_Callback_EnumerateDirectory_Start(
            string directoryInfoName,
            IntPtr directoryInfoCtx,
            IntPtr handleInfoCtx,
            IntPtr enumerationInfoCtx,
            string mask,
            long index,
            bool restart)
        {
            // Checks Verbose rather than Informational, matching this event's attribute level.
            if (IsEnabled(EventLevel.Verbose, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_ENUMERATE_DIRECTORY_START,
                    directoryInfoName ?? NullStr,
                    directoryInfoCtx,
                    handleInfoCtx,
                    enumerationInfoCtx,
                    mask ?? NullStr,
                    index,
                    restart);
        }

        /// <summary>
        /// Ends the enumeration scope opened by the Start event.
        /// </summary>
        [Event(
            EventIds.FS_ENUMERATE_DIRECTORY_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_ENUMERATE_DIRECTORY,
            Message = "Stop enumerate directory")]
        private void FS_Callback_EnumerateDirectory_Stop()
        {
            WriteEvent(EventIds.FS_ENUMERATE_DIRECTORY_STOP);
        }

        /// <summary>
        /// {9} is the entry's public name and {11} the found flag. Indexes count from
        /// enumerationInfoCtx at 0, through the five directory names at 1 to 5 and the five file
        /// names at 6 to 10.
        /// </summary>
        [Event(
            EventIds.FS_ENUMERATE_DIRECTORY,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Info,
            Task = Tasks.FS_ENUMERATE_DIRECTORY,
            Message = "Enumeration result : {9} : {11}")]
        private void FS_Callback_EnumerateDirectory_Result(
            IntPtr enumerationInfoCtx,
            string virtualDirInternalName,
            string virtualDirDiskName,
            string virtualDirUploadName,
            string virtualDirPublicName,
            string virtualDirShareId,
            string virtualFileInternalName,
            string virtualFileDiskName,
            string virtualFileUploadName,
            string virtualFilePublicName,
            string virtualFileShareId,
            bool fileFound,
            string fileName,
            string shortFileName,
            DateTime creationTime,
            DateTime lastAccessTime,
            DateTime lastWriteTime,
            long endOfFile,
            long allocationSize,
            long fileIdQuad,
            FileAttributes fileAttributes)
        {
            // Twenty-one boxed arguments when enabled. All twelve string fields are coalesced,
            // including fileName and shortFileName.
            if (IsEnabled(EventLevel.Verbose, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_ENUMERATE_DIRECTORY,
                    enumerationInfoCtx,
                    virtualDirInternalName ?? NullStr,
                    virtualDirDiskName ?? NullStr,
                    virtualDirUploadName ?? NullStr,
                    virtualDirPublicName ?? NullStr,
                    virtualDirShareId ?? NullStr,
                    virtualFileInternalName ?? NullStr,
                    virtualFileDiskName ?? NullStr,
                    virtualFileUploadName ?? NullStr,
                    virtualFilePublicName ?? NullStr,
                    virtualFileShareId ?? NullStr,
                    fileFound,
                    fileName ?? NullStr,
                    shortFileName ?? NullStr,
                    creationTime,
                    lastAccessTime,
                    lastWriteTime,
                    endOfFile,
                    allocationSize,
                    fileIdQuad,
                    fileAttributes);
        }

        /// <summary>
        /// Close enumeration Start, Verbose like the enumeration itself.
        /// </summary>
        [Event(
            EventIds.FS_CLOSE_DIRECTORY_ENUMERATION_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_CLOSE_DIRECTORY_ENUMERATION,
            Message = "Close directory enumeration started : {0}")]
        private void FS_Callback_CloseDirectoryEnumeration_Start(
            string directoryInfoName,
            IntPtr directoryInfoCtx,
            IntPtr enumerationInfoCtx)
        {
            // Three mixed arguments go to the object[] overload, hence the guard.
            if (IsEnabled(EventLevel.Verbose, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_CLOSE_DIRECTORY_ENUMERATION_START,
                    directoryInfoName ?? NullStr,
                    directoryInfoCtx,
                    enumerationInfoCtx);
        }

        /// <summary>
        /// Stop event for closing the enumeration.
        /// </summary>
        [Event(
            EventIds.FS_CLOSE_DIRECTORY_ENUMERATION_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_CLOSE_DIRECTORY_ENUMERATION,
            Message = "Stop close directory enumeration")]
        private void FS_Callback_CloseDirectoryEnumeration_Stop()
        {
            WriteEvent(EventIds.FS_CLOSE_DIRECTORY_ENUMERATION_STOP);
        }

        /// <summary>
        /// {2} is the allocation size; the file context at {1} is left out of the message.
        /// </summary>
        [Event(
            EventIds.FS_SET_ALLOCATION_SIZE_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_SET_ALLOCATION_SIZE,
            Message = "Set allocation size : {0} ({2})")]
        private void FS_Callback_SetAllocationSize_Start(
            string fileInfoName,
            IntPtr fileInfoCtx,
            long allocationSize)
        {
            // Guards the boxing of the name, the pointer and the size.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_SET_ALLOCATION_SIZE_START,
                    fileInfoName ?? NullStr,
                    fileInfoCtx,
                    allocationSize);
        }

        /// <summary>
        /// Stop event of the allocation size task.
        /// </summary>
        [Event(
            EventIds.FS_SET_ALLOCATION_SIZE_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_SET_ALLOCATION_SIZE,
            Message = "Stop set allocation size")]
        private void FS_Callback_SetAllocationSize_Stop()
        {
            WriteEvent(EventIds.FS_SET_ALLOCATION_SIZE_STOP);
        }

        /// <summary>
        /// {2} is the requested end-of-file value.
        /// </summary>
        [Event(
            EventIds.FS_SET_END_OF_FILE_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_SET_END_OF_FILE,
            Message = "Set end of file : {0} ({2})")]
        private void FS_Callback_SetEndOfFile_Start(
            string fileInfoName,
            IntPtr fileInfoCtx,
            long endOfFile)
        {
            // Same guard pattern as the allocation size Start.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_SET_END_OF_FILE_START,
                    fileInfoName ?? NullStr,
                    fileInfoCtx,
                    endOfFile);
        }

        /// <summary>
        /// Stop event of the end-of-file task.
        /// </summary>
        [Event(
            EventIds.FS_SET_END_OF_FILE_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_SET_END_OF_FILE,
            Message = "Stop set end of file")]
        private void FS_Callback_SetEndOfFile_Stop()
        {
            WriteEvent(EventIds.FS_SET_END_OF_FILE_STOP);
        }

        /// <summary>
        /// The message {0} ({2}) shows the name and the payload field at index 2, the handle
        /// context. The three times and the attributes are payload only.
        /// </summary>
        [Event(
            EventIds.FS_SET_FILE_ATTRIBUTES_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_SET_FILE_ATTRIBUTES,
            Message = "Set file attributes : {0} ({2})")]
        private void FS_Callback_SetFileAttributes_Start(
            string fileInfoName,
            IntPtr fileInfoCtx,
            IntPtr handleInfoCtx,
            DateTime creationTime,
            DateTime lastAccessTime,
            DateTime lastWriteTime,
            FileAttributes attributes)
        {
            // Seven boxed values when enabled, including three DateTime fields.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_SET_FILE_ATTRIBUTES_START,
                    fileInfoName ?? NullStr,
                    fileInfoCtx,
                    handleInfoCtx,
                    creationTime,
                    lastAccessTime,
                    lastWriteTime,
                    attributes);
        }

        /// <summary>
        /// Stop event of the attribute task.
        /// </summary>
        [Event(
            EventIds.FS_SET_FILE_ATTRIBUTES_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_SET_FILE_ATTRIBUTES,
            Message = "Stop set file attributes.")]
        private void FS_Callback_SetFileAttributes_Stop()
        {
            WriteEvent(EventIds.FS_SET_FILE_ATTRIBUTES_STOP);
        }

        /// <summary>
        /// The delete check Start carries the name and both context pointers.
        /// </summary>
        [Event(
            EventIds.FS_CAN_FILE_BE_DELETED_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_CAN_FILE_BE_DELETED,
            Message = "Can file be deleted : {0}")]
        private void FS_Callback_CanFileBeDeleted_Start(
            string fileInfoName,
            IntPtr fileInfoCtx,
            IntPtr handleInfoCtx)
        {
            // Three mixed arguments go to the object[] overload, hence the guard.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_CAN_FILE_BE_DELETED_START,
                    fileInfoName ?? NullStr,
                    fileInfoCtx,
                    handleInfoCtx);
        }

        /// <summary>
        /// Stop event of the delete check task.
        /// </summary>
        [Event(
            EventIds.FS_CAN_FILE_BE_DELETED_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_CAN_FILE_BE_DELETED,
            Message = "Stop can file be deleted.")]
        private void FS_Callback_CanFileBeDeleted_Stop()
        {
            WriteEvent(EventIds.FS_CAN_FILE_BE_DELETED_STOP);
        }

        /// <summary>
        /// {5} is canBeDeleted, after the five file names, so the message shows only the outcome.
        /// </summary>
        [Event(
            EventIds.FS_CAN_FILE_BE_DELETED,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Info,
            Task = Tasks.FS_CAN_FILE_BE_DELETED,
            Message = "Can file be deleted result : {5}")]
        private void FS_Callback_CanFileBeDeleted_Result(
            string virtualFileInternalName,
            string virtualFileDiskName,
            string virtualFileUploadName,
            string virtualFilePublicName,
            string virtualFileShareId,
            bool canBeDeleted)
        {
            // Coalesces the five names; the boolean is recorded as passed.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_CAN_FILE_BE_DELETED,
                    virtualFileInternalName ?? NullStr,
                    virtualFileDiskName ?? NullStr,
                    virtualFileUploadName ?? NullStr,
                    virtualFilePublicName ?? NullStr,
                    virtualFileShareId ?? NullStr,
                    canBeDeleted);
        }

        /// <summary>
        /// Two-field payload: name and file context.
        /// </summary>
        [Event(
            EventIds.FS_DELETE_FILE_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_DELETE_FILE,
            Message = "Delete file : {0}")]
        private void FS_Callback_DeleteFile_Start(string fileInfoName, IntPtr fileInfoCtx)
        {
            // Guarded even though there are only two fields, because a string with an IntPtr has
            // no typed overload.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_DELETE_FILE_START,
                    fileInfoName ?? NullStr,
                    fileInfoCtx);
        }

        /// <summary>
        /// Stop event of the delete task.
        /// </summary>
        [Event(
            EventIds.FS_DELETE_FILE_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_DELETE_FILE,
            Message = "Stop delete file.")]
        private void FS_Callback_DeleteFile_Stop()
        {
            WriteEvent(EventIds.FS_DELETE_FILE_STOP);
        }

        // Delete
        [Event(
            EventIds.FS_DELETE_FILE,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Info,
            Task = Tasks.FS_DELETE_FILE,
            Message = "Delete file : {3} ({0})")]
        private void FS_Callback_DeleteFile_Result(
            string virtualFileInternalName,
            string virtualFileDiskName,
            string virtualFileUploadName,
            string virtualFilePublicName,
            string virtualFileShareId)
        {
            // Carries only names. The message shows {3}, the public name, and {0}, the internal
            // name.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_DELETE_FILE,
                    virtualFileInternalName ?? NullStr,
                    virtualFileDiskName ?? NullStr,
                    virtualFileUploadName ?? NullStr,
                    virtualFilePublicName ?? NullStr,
                    virtualFileShareId ?? NullStr);
        }

        /// <summary>
        /// The message shows only the old name; the new name is the third payload field.
        /// </summary>
        [Event(
            EventIds.FS_RENAME_OR_MOVE_FILE_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_RENAME_OR_MOVE_FILE,
            Message = "Rename/move file : {0}")]
        private void FS_Callback_RenameOrMoveFile_Start(
            string fileInfoName,
            IntPtr fileInfoCtx,
            string newFileName)
        {
            // Coalesces both the old and the new name.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_RENAME_OR_MOVE_FILE_START,
                    fileInfoName ?? NullStr,
                    fileInfoCtx,
                    newFileName ?? NullStr);
        }

        /// <summary>
        /// Stop event of the rename task.
        /// </summary>
        [Event(
            EventIds.FS_RENAME_OR_MOVE_FILE_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_RENAME_OR_MOVE_FILE,
            Message = "Stop rename/move file.")]
        private void FS_Callback_RenameOrMoveFile_Stop()
        {
            WriteEvent(EventIds.FS_RENAME_OR_MOVE_FILE_STOP);
        }

        // Rename
        [Event(
            EventIds.FS_RENAME_OR_MOVE_FILE,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Info,
            Task = Tasks.FS_RENAME_OR_MOVE_FILE,
            Message = "Rename or move file {3} ({0})")]
        private void FS_Callback_RenameOrMoveFile_Result(
            string virtualFileInternalName,
            string virtualFileDiskName,
            string virtualFileUploadName,
            string virtualFilePublicName,
            string virtualFileShareId,
            string virtualDirInternalName,
            string virtualDirDiskName,
            string virtualDirUploadName,
            string virtualDirPublicName,
            string virtualDirShareId)
        {
            // Ten strings, the file's five names followed by the directory's five names. The
            // message shows only the file's public and internal names.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_RENAME_OR_MOVE_FILE,
                    virtualFileInternalName ?? NullStr,
                    virtualFileDiskName ?? NullStr,
                    virtualFileUploadName ?? NullStr,
                    virtualFilePublicName ?? NullStr,
                    virtualFileShareId ?? NullStr,
                    virtualDirInternalName ?? NullStr,
                    virtualDirDiskName ?? NullStr,
                    virtualDirUploadName ?? NullStr,
                    virtualDirPublicName ?? NullStr,
                    virtualDirShareId ?? NullStr);
        }

        /// <summary>
        /// The read Start records the position and two lengths as longs; the message shows only the
        /// name.
        /// </summary>
        [Event(
            EventIds.FS_READ_FILE_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_READ_FILE,
            Message = "Read file : {0}")]
        private void FS_Callback_ReadFile_Start(
            string fileInfoName,
            IntPtr fileInfoCtx,
            long position,
            long bufferLength,
            long bytesToRead)
        {
            // Five mixed arguments, so it uses the object[] overload behind the guard.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_READ_FILE_START,
                    fileInfoName ?? NullStr,
                    fileInfoCtx,
                    position,
                    bufferLength,
                    bytesToRead);
        }

        /// <summary>
        /// Stop event of the read task.
        /// </summary>
        [Event(
            EventIds.FS_READ_FILE_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_READ_FILE,
            Message = "Stop read file.")]
        private void FS_Callback_ReadFile_Stop()
        {
            WriteEvent(EventIds.FS_READ_FILE_STOP);
        }

        /// <summary>
        /// {5} is bytesRead, after the five names.
        /// </summary>
        [Event(
            EventIds.FS_READ_FILE,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Info,
            Task = Tasks.FS_READ_FILE,
            Message = "Read file {3} ({0}) : {5}")]
        private void FS_Callback_ReadFile_Result(
            string virtualFileInternalName,
            string virtualFileDiskName,
            string virtualFileUploadName,
            string virtualFilePublicName,
            string virtualFileShareId,
            int bytesRead)
        {
            // The int count is boxed with the names only when the guard passes.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_READ_FILE,
                    virtualFileInternalName ?? NullStr,
                    virtualFileDiskName ?? NullStr,
                    virtualFileUploadName ?? NullStr,
                    virtualFilePublicName ?? NullStr,
                    virtualFileShareId ?? NullStr,
                    bytesRead);
        }

        /// <summary>
        /// The write Start mirrors the read Start: name, context, position and two lengths.
        /// </summary>
        [Event(
            EventIds.FS_WRITE_FILE_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_WRITE_FILE,
            Message = "Write file : {0}")]
        private void FS_Callback_WriteFile_Start(
            string fileInfoName,
            IntPtr fileInfoCtx,
            long position,
            long bufferLength,
            long bytesToWrite)
        {
            // Same guard and payload shape as the read Start.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_WRITE_FILE_START,
                    fileInfoName ?? NullStr,
                    fileInfoCtx,
                    position,
                    bufferLength,
                    bytesToWrite);
        }

        /// <summary>
        /// Stop event of the write task.
        /// </summary>
        [Event(
            EventIds.FS_WRITE_FILE_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_WRITE_FILE,
            Message = "Stop write file.")]
        private void FS_Callback_WriteFile_Stop()
        {
            WriteEvent(EventIds.FS_WRITE_FILE_STOP);
        }

        /// <summary>
        /// {5} is bytesWritten, a long.
        /// </summary>
        [Event(
            EventIds.FS_WRITE_FILE,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Info,
            Task = Tasks.FS_WRITE_FILE,
            Message = "Write file {3} ({0}) : {5}")]
        private void FS_Callback_WriteFile_Result(
            string virtualFileInternalName,
            string virtualFileDiskName,
            string virtualFileUploadName,
            string virtualFilePublicName,
            string virtualFileShareId,
            long bytesWritten)
        {
            // Boxes the long count along with the five names when enabled.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_WRITE_FILE,
                    virtualFileInternalName ?? NullStr,
                    virtualFileDiskName ?? NullStr,
                    virtualFileUploadName ?? NullStr,
                    virtualFilePublicName ?? NullStr,
                    virtualFileShareId ?? NullStr,
                    bytesWritten);
        }

        /// <summary>
        /// {3} is fileName, the last parameter; the context and delete flag are payload only.
        /// </summary>
        [Event(
            EventIds.FS_IS_DIRECTORY_EMPTY_START,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Start,
            Task = Tasks.FS_IS_DIRECTORY_EMPTY,
            Message = "Is directory empty : {0} ({3})")]
        private void FS_Callback_IsDirectoryEmpty_Start(
            string dirInfoName,
            IntPtr dirInfoCtx,
            bool dirInfoDeleteFile,
            string fileName)
        {
            // Guarded because of the mixed string, pointer and bool arguments.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_IS_DIRECTORY_EMPTY_START,
                    dirInfoName ?? NullStr,
                    dirInfoCtx,
                    dirInfoDeleteFile,
                    fileName ?? NullStr);
        }

        /// <summary>
        /// Stop event of the directory-empty task.
        /// </summary>
        [Event(
            EventIds.FS_IS_DIRECTORY_EMPTY_STOP,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Stop,
            Task = Tasks.FS_IS_DIRECTORY_EMPTY,
            Message = "Stop is directory empty.")]
        private void FS_Callback_IsDirectoryEmpty_Stop()
        {
            WriteEvent(EventIds.FS_IS_DIRECTORY_EMPTY_STOP);
        }

        /// <summary>
        /// {3} is the directory's public name and {5} the isEmpty outcome.
        /// </summary>
        [Event(
            EventIds.FS_IS_DIRECTORY_EMPTY,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Info,
            Task = Tasks.FS_IS_DIRECTORY_EMPTY,
            Message = "Is directory empty : {3} : {5}")]
        private void FS_Callback_IsDirectoryEmpty_Result(
            string virtualDirInternalName,
            string virtualDirDiskName,
            string virtualDirUploadName,
            string virtualDirPublicName,
            string virtualDirShareId,
            bool isEmpty)
        {
            // Coalesces the five directory names; isEmpty is recorded as passed.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_IS_DIRECTORY_EMPTY,
                    virtualDirInternalName ?? NullStr,
                    virtualDirDiskName ?? NullStr,
                    virtualDirUploadName ?? NullStr,
                    virtualDirPublicName ?? NullStr,
                    virtualDirShareId ?? NullStr,
                    isEmpty);
        }

        /// <summary>
        /// Handle events are single Info events under FS_HANDLE_OPERATION, not a Start and Stop
        /// pair. The alloc and free of one handle are matched by the handle value at {0}; {4} is
        /// the public name.
        /// </summary>
        [Event(
            EventIds.FS_VIRTUAL_FILE_HANDLE_ALLOC,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Info,
            Task = Tasks.FS_HANDLE_OPERATION,
            Message = "Handle created : {0} : {4}")]
        private void FS_VirtualFileHandle_Alloc(
            IntPtr handle,
            string virtualFileInternalName,
            string virtualFileDiskName,
            string virtualFileUploadName,
            string virtualFilePublicName,
            string virtualFileShareId)
        {
            // Six mixed arguments when enabled, with the handle recorded first.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_VIRTUAL_FILE_HANDLE_ALLOC,
                    handle,
                    virtualFileInternalName ?? NullStr,
                    virtualFileDiskName ?? NullStr,
                    virtualFileUploadName ?? NullStr,
                    virtualFilePublicName ?? NullStr,
                    virtualFileShareId ?? NullStr);
        }

        /// <summary>
        /// Same shape as the alloc event, with a different ID and message.
        /// </summary>
        [Event(
            EventIds.FS_VIRTUAL_FILE_HANDLE_FREE,
            Version = 0,
            Keywords = Keywords.FILE_SYSTEM,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Info,
            Task = Tasks.FS_HANDLE_OPERATION,
            Message = "Handle closed : {0} : {4}")]
        private void FS_VirtualFileHandle_Free(
            IntPtr handle,
            string virtualFileInternalName,
            string virtualFileDiskName,
            string virtualFileUploadName,
            string virtualFilePublicName,
            string virtualFileShareId)
        {
            // Payload order matches the alloc event, so tools can join the two on field 0.
            if (IsEnabled(EventLevel.Informational, Keywords.FILE_SYSTEM))
                WriteEvent(
                    EventIds.FS_VIRTUAL_FILE_HANDLE_FREE,
                    handle,
                    virtualFileInternalName ?? NullStr,
                    virtualFileDiskName ?? NullStr,
                    virtualFileUploadName ?? NullStr,
                    virtualFilePublicName ?? NullStr,
                    virtualFileShareId ?? NullStr);
        }

        /// <summary>
        /// Declares no keyword. A session that enables this source at Error level or more verbose
        /// receives it whatever its keyword mask.
        /// </summary>
        [Event(
            EventIds.FS_ERROR,
            Version = 0,
            Level = EventLevel.Error,
            Opcode = EventOpcode.Info,
            Task = Tasks.FS_ERROR,
            Message = "Error code : {0}")]
        private void FS_Error(int errorCode)
        {
            // Typed WriteEvent(int, int) overload, so no guard is needed.
            WriteEvent(EventIds.FS_ERROR, errorCode);
        }

        #region FileSystemCallback

        // Each scoped call traces the Start flow and returns a disposable
        // that traces the matching Stop flow when disposed.
        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_Mount()
        {
            // Start is written before the disposable exists. A caller that discards the return
            // value gets a Start with no Stop.
            FS_Callback_Mount_Start();
            // The returned scope is the only route to the mount Stop event.
            return new ScopedTrace(
                FS_Callback_Mount_Stop);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_Unmount()
        {
            // Same Start-then-scope pattern as mount.
            FS_Callback_Unmount_Start();
            return new ScopedTrace(
                FS_Callback_Unmount_Stop);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_GetVolumeSize()
        {
            // Verbose Start; its Stop fires on dispose.
            FS_Callback_GetVolumeSize_Start();
            return new ScopedTrace(
                FS_Callback_GetVolumeSize_Stop);
        }

        [NonEvent]
        void ICoreTrace.CbFs_Callback_GetVolumeSizeResult(
            string clientConfigDrive,
            long numberOfSectors,
            long numberOfFreeSectors)
        {
            // Arguments are passed in the event's order: drive, total sectors, free sectors.
            FS_Callback_GetVolumeSize_Result(
                clientConfigDrive,
                numberOfSectors,
                numberOfFreeSectors);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_GetVolumeLabel()
        {
            // Label query scope; the label itself is reported by the separate result method.
            FS_Callback_GetVolumeLabel_Start();
            return new ScopedTrace(
                FS_Callback_GetVolumeLabel_Stop);
        }

        [NonEvent]
        void ICoreTrace.CbFs_Callback_GetVolumeLabelResult(string volumeLabel)
        {
            // Forwarded directly; a null label becomes the marker inside the event method.
            FS_Callback_GetVolumeLabel_Result(volumeLabel);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_SetVolumeLabel(string label)
        {
            // The label is recorded on Start, since set-label has no result event.
            FS_Callback_SetVolumeLabel_Start(label);
            return new ScopedTrace(
                FS_Callback_SetVolumeLabel_Stop);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_GetVolumeId()
        {
            // Volume id scope without payload.
            FS_Callback_GetVolumeId_Start();
            return new ScopedTrace(
                FS_Callback_GetVolumeId_Stop);
        }

        [NonEvent]
        void ICoreTrace.CbFs_Callback_GetVolumeIdResult(int volumeId)
        {
            // Forwarded as an int without conversion.
            FS_Callback_GetVolumeId_Result(volumeId);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_CreateFile(
            string fileName,
            int desiredAccess,
            int fileAttribute,
            int shareMode)
        {
            // The casts reinterpret the raw ints as enum values without validation, so bit
            // combinations that match no named member are recorded as their numbers.
            FS_Callback_CreateFile_Start(
                fileName,
                (FileAccess) desiredAccess,
                (FileAttributes) fileAttribute,
                (FileShare) shareMode);
            return new ScopedTrace(
                FS_Callback_CreateFile_Stop);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_OpenFile(CbfsOpenFileEventArgs e)
        {
            // The file name is passed as both the file name and the file info name. The context
            // pointers are read through e?. with InvalidPtr as fallback, while the other fields
            // read e directly.
            FS_Callback_OpenFile_Start(
                e.FileName,
                (FileAccess) e.DesiredAccess,
                (FileAttributes) e.Attributes,
                (FileShare) e.ShareMode,
                e.FileName,
                e?.FileContext ?? InvalidPtr,
                e?.HandleContext ?? InvalidPtr);
            // Open scope; Stop is written on dispose.
            return new ScopedTrace(
                FS_Callback_OpenFile_Stop);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_CloseFile(CbfsCloseFileEventArgs e)
        {
            // The delete flag is passed as false here, whatever the close args hold.
            FS_Callback_CloseFile_Start(
                e.FileName,
                e.FileContext,
                false,
                e.HandleContext);
            // Close scope; Stop is written on dispose.
            return new ScopedTrace(
                FS_Callback_CloseFile_Stop);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_GetFileInfo(string fileName)
        {
            // Only the name is recorded at Start.
            FS_Callback_GetFileInfo_Start(fileName);
            return new ScopedTrace(
                FS_Callback_GetFileInfo_Stop);
        }

        [NonEvent]
        void ICoreTrace.CbFs_Callback_GetFileInfoResult(
            VirtualFile virtualFile,
            CbfsGetFileInfoEventArgs e)
        {
            // VirtualFile may be null; each name then becomes null and later the marker. All other
            // fields come straight from e, which is dereferenced and so cannot be null.
            FS_Callback_GetFileInfo_Result(
                virtualFile?.InternalName,
                virtualFile?.DiskName,
                virtualFile?.UploadName,
                virtualFile?.PublicName,
                virtualFile?.ShareId,
                e.FileExists,
                e.CreationTime,
                e.LastAccessTime,
                e.LastWriteTime,
                e.Size,
                e.AllocationSize,
                e.FileId,
                (FileAttributes) e.Attributes,
                e.ShortFileName,
                e.RealFileName);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_EnumerateDirectory(CbfsEnumerateDirectoryEventArgs e)
        {
            // e.Size fills the event's index field and e.Restart its restart flag; the three
            // contexts fall back to InvalidPtr through e?.
            FS_Callback_EnumerateDirectory_Start(
                e.FileName,
                e?.DirectoryContext ?? InvalidPtr,
                e?.HandleContext ?? InvalidPtr,
                e?.EnumerationContext ?? InvalidPtr,
                e.Mask,
                e.Size,
                e.Restart);
            // Enumeration scope; its Stop is Verbose like the Start.
            return new ScopedTrace(
                FS_Callback_EnumerateDirectory_Stop);
        }

        [NonEvent]
        void ICoreTrace.CbFs_Callback_EnumerateDirectoryResult(
            VirtualFile virtualDirectory,
            VirtualFile virtualFile,
            CbfsEnumerateDirectoryEventArgs e)
        {
            // The directory and the entry VirtualFile may each be null independently. Only the
            // enumeration context uses the InvalidPtr fallback.
            FS_Callback_EnumerateDirectory_Result(
                e?.EnumerationContext ?? InvalidPtr,
                virtualDirectory?.InternalName,
                virtualDirectory?.DiskName,
                virtualDirectory?.UploadName,
                virtualDirectory?.PublicName,
                virtualDirectory?.ShareId,
                virtualFile?.InternalName,
                virtualFile?.DiskName,
                virtualFile?.UploadName,
                virtualFile?.PublicName,
                virtualFile?.ShareId,
                e.FileFound,
                e.FileName,
                e.ShortFileName,
                e.CreationTime,
                e.LastAccessTime,
                e.LastWriteTime,
                e.Size,
                e.AllocationSize,
                e.FileId,
                (FileAttributes) e.Attributes);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_CloseDirectoryEnumeration(
            string directoryName,
            IntPtr directoryContext,
            IntPtr enumerationContext)
        {
            // Takes plain values rather than event args and forwards them in the same order.
            FS_Callback_CloseDirectoryEnumeration_Start(
                directoryName,
                directoryContext,
                enumerationContext);
            return new ScopedTrace(
                FS_Callback_CloseDirectoryEnumeration_Stop);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_SetAllocationSize(
            CbfsSetAllocationSizeEventArgs e)
        {
            // Name, context and requested size, taken straight from the args.
            FS_Callback_SetAllocationSize_Start(
                e.FileName,
                e.FileContext,
                e.AllocationSize);
            return new ScopedTrace(
                FS_Callback_SetAllocationSize_Stop);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_SetEndOfFile(
            CbfsSetFileSizeEventArgs e)
        {
            // e.Size becomes the end-of-file field of the event.
            FS_Callback_SetEndOfFile_Start(
                e.FileName,
                e.FileContext,
                e.Size);
            return new ScopedTrace(
                FS_Callback_SetEndOfFile_Stop);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_SetFileAttributes(
            CbfsSetFileAttributesEventArgs e)
        {
            // Attributes are cast from the raw value, as in the other callbacks.
            FS_Callback_SetFileAttributes_Start(
                e.FileName,
                e.FileContext,
                e.HandleContext,
                e.CreationTime,
                e.LastAccessTime,
                e.LastWriteTime,
                (FileAttributes) e.Attributes);
            return new ScopedTrace(
                FS_Callback_SetFileAttributes_Stop);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_CanFileBeDeleted(
            CbfsCanFileBeDeletedEventArgs e)
        {
            // Name and both contexts are forwarded as given.
            FS_Callback_CanFileBeDeleted_Start(
                e.FileName,
                e.FileContext,
                e.HandleContext);
            return new ScopedTrace(
                FS_Callback_CanFileBeDeleted_Stop);
        }

        /// <summary>
        /// Result of the delete check. A null VirtualFile gives five marker names while the boolean
        /// is still recorded.
        /// </summary>
        void ICoreTrace.CbFs_Callback_CanFileBeDeletedResult(
            VirtualFile virtualFile,
            bool canBeDeleted)
        {
            FS_Callback_CanFileBeDeleted_Result(
                virtualFile?.InternalName,
                virtualFile?.DiskName,
                virtualFile?.UploadName,
                virtualFile?.PublicName,
                virtualFile?.ShareId,
                canBeDeleted);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_DeleteFile(
            CbfsDeleteFileEventArgs e)
        {
            // Only name and context are recorded at delete Start.
            FS_Callback_DeleteFile_Start(
                e.FileName,
                e.FileContext);
            return new ScopedTrace(
                FS_Callback_DeleteFile_Stop);
        }

        [NonEvent]
        void ICoreTrace.CbFs_Callback_DeleteFileResult(VirtualFile virtualFile)
        {
            // The five names of the deleted file, each null-safe.
            FS_Callback_DeleteFile_Result(
                virtualFile?.InternalName,
                virtualFile?.DiskName,
                virtualFile?.UploadName,
                virtualFile?.PublicName,
                virtualFile?.ShareId);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_RenameOrMoveFile(
            CbfsRenameOrMoveFileEventArgs e)
        {
            // The new name is the third field of the Start event.
            FS_Callback_RenameOrMoveFile_Start(
                e.FileName,
                e.FileContext,
                e.NewFileName);
            return new ScopedTrace(
                FS_Callback_RenameOrMoveFile_Stop);
        }

        [NonEvent]
        void ICoreTrace.CbFs_Callback_RenameOrMoveFileResult(
            VirtualFile virtualFile,
            VirtualFile virtualDir)
        {
            // File names come first, then directory names, matching the ten-string event
            // signature.
            FS_Callback_RenameOrMoveFile_Result(
                virtualFile?.InternalName,
                virtualFile?.DiskName,
                virtualFile?.UploadName,
                virtualFile?.PublicName,
                virtualFile?.ShareId,
                virtualDir?.InternalName,
                virtualDir?.DiskName,
                virtualDir?.UploadName,
                virtualDir?.PublicName,
                virtualDir?.ShareId);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_ReadFile(CbfsReadFileEventArgs e)
        {
            // Position and the two counts are forwarded as received; e.BytesRead fills the event's
            // bufferLength field.
            FS_Callback_ReadFile_Start(
                e.FileName,
                e.FileContext,
                e.Position,
                e.BytesRead,
                e.BytesToRead);
            return new ScopedTrace(
                FS_Callback_ReadFile_Stop);
        }

        [NonEvent]
        void ICoreTrace.CbFs_Callback_ReadFileResult(VirtualFile virtualFile, int bytesRead)
        {
            // The int count follows the five names.
            FS_Callback_ReadFile_Result(
                virtualFile?.InternalName,
                virtualFile?.DiskName,
                virtualFile?.UploadName,
                virtualFile?.PublicName,
                virtualFile?.ShareId,
                bytesRead);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_WriteFile(CbfsWriteFileEventArgs e)
        {
            // FileName and FileContext are read through e?.; Position and the two counts read e
            // directly.
            FS_Callback_WriteFile_Start(
                e?.FileName,
                e?.FileContext ?? InvalidPtr,
                e.Position,
                e.BytesWritten,
                e.BytesToWrite);
            return new ScopedTrace(
                FS_Callback_WriteFile_Stop);
        }

        [NonEvent]
        void ICoreTrace.CbFs_Callback_WriteFileResult(
            VirtualFile virtualFile,
            long bytesWritten)
        {
            // The long count follows the five names.
            FS_Callback_WriteFile_Result(
                virtualFile?.InternalName,
                virtualFile?.DiskName,
                virtualFile?.UploadName,
                virtualFile?.PublicName,
                virtualFile?.ShareId,
                bytesWritten);
        }

        [NonEvent]
        IDisposable ICoreTrace.CbFs_Callback_IsDirectoryEmpty(
            CbfsIsDirectoryEmptyEventArgs e)
        {
            // DirectoryName fills both the directory name and the file name fields, and the delete
            // flag is fixed at false.
            FS_Callback_IsDirectoryEmpty_Start(
                e.DirectoryName,
                e.DirectoryContext,
                false,
                e.DirectoryName);
            return new ScopedTrace(
                FS_Callback_IsDirectoryEmpty_Stop);
        }

        [NonEvent]
        void ICoreTrace.CbFs_Callback_IsDirectoryEmptyResult(
            VirtualFile virtualDirectory,
            bool isEmpty)
        {
            // The directory's names and the outcome, each name null-safe.
            FS_Callback_IsDirectoryEmpty_Result(
                virtualDirectory?.InternalName,
                virtualDirectory?.DiskName,
                virtualDirectory?.UploadName,
                virtualDirectory?.PublicName,
                virtualDirectory?.ShareId,
                isEmpty);
        }

        [NonEvent]
        void ICoreTrace.CbFs_VirtualFileHandle_Alloc(IntPtr handle, VirtualFile virtualFile)
        {
            // Handle first, then the file's five names; the handle value ties this event to the
            // matching free event.
            FS_VirtualFileHandle_Alloc(
                handle,
                virtualFile?.InternalName,
                virtualFile?.DiskName,
                virtualFile?.UploadName,
                virtualFile?.PublicName,
                virtualFile?.ShareId);
        }

        [NonEvent]
        void ICoreTrace.CbFs_VirtualFileHandle_Free(IntPtr handle, VirtualFile virtualFile)
        {
            // Same field order as alloc, so the two events can be joined on the handle.
            FS_VirtualFileHandle_Free(
                handle,
                virtualFile?.InternalName,
                virtualFile?.DiskName,
                virtualFile?.UploadName,
                virtualFile?.PublicName,
                virtualFile?.ShareId);
        }

        /// <summary>
        /// The error code is forwarded as an int with no conversion.
        /// </summary>
        void ICoreTrace.CbFs_Error(int errorCode)
        {
            FS_Error(errorCode);
        }

        /// <summary>
        /// Private, so ConcreteInstance is the only source registered under this provider name.
        /// </summary>
        private CoreEventSource()
        {
        }

        /// <summary>
        /// Exposed as ICoreTrace, so callers reach the scoped and result methods only through the
        /// interface while the event methods stay private.
        /// </summary>
        public static ICoreTrace Instance => ConcreteInstance;

        /// <summary>
        /// Recorded for context pointers wherever an args object read through e?. is null.
        /// </summary>
        private static readonly IntPtr InvalidPtr = new IntPtr(0xdead);
        /// <summary>
        /// Created during type initialization, after InvalidPtr because static fields initialize in
        /// declaration order. Constructing it registers the provider.
        /// </summary>
        private static readonly CoreEventSource ConcreteInstance = new CoreEventSource();

        #endregion
        #region JournalTracing

        /// <summary>
        /// The compile Start carries thirteen fields describing the journal's file, the share and
        /// the journal itself. The message has no placeholders, so all of them are payload only.
        /// </summary>
        [Event(
            EventIds.JOURNAL_COMPILE_START,
            Version = 0,
            Keywords = Keywords.JOURNALS,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Start,
            Task = Tasks.JOURNAL_COMPILE,
            Message = "Compiling local journal start.")]
        private void Journal_Compile_Start(
            string virtualFileInternalName,
            string virtualFileDiskName,
            string virtualFileUploadName,
            string virtualFilePublicName,
            string virtualFileShareId,
            long virtualFileEndOfFile,
            FileAttributes virtualFileAttributes,
            string managedShareId,
            ClientJournalEventType journalType,
            DateTime journalCreateTime,
            string journalOldName,
            bool journalTransmitting,
            string journalUploadUrl)
        {
            // Guards the boxing of thirteen values behind the Verbose journal check.
            if (IsEnabled(EventLevel.Verbose, Keywords.JOURNALS))
                WriteEvent(
                    EventIds.JOURNAL_COMPILE_START,
                    virtualFileInternalName ?? NullStr,
                    virtualFileDiskName ?? NullStr,
                    virtualFileUploadName ?? NullStr,
                    virtualFilePublicName ?? NullStr,
                    virtualFileShareId ?? NullStr,
                    virtualFileEndOfFile,
                    virtualFileAttributes,
                    managedShareId ?? NullStr,
                    journalType,
                    journalCreateTime,
                    journalOldName ?? NullStr,
                    journalTransmitting,
                    journalUploadUrl ?? NullStr);
        }

        /// <summary>
        /// Ends the compile scope; no payload.
        /// </summary>
        [Event(
            EventIds.JOURNAL_COMPILE_STOP,
            Version = 0,
            Keywords = Keywords.JOURNALS,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Stop,
            Task = Tasks.JOURNAL_COMPILE,
            Message = "Compiling local journal stop.")]
        private void Journal_Compile_Stop()
        {
            WriteEvent(EventIds.JOURNAL_COMPILE_STOP);
        }

        /// <summary>
        /// Nine fields: five names, size, attributes, journal type and old name.
        /// </summary>
        [Event(
            EventIds.JOURNAL_ADD_LOCAL_JOURNAL_START,
            Version = 0,
            Keywords = Keywords.JOURNALS,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Start,
            Task = Tasks.JOURNAL_ADD,
            Message = "Add local journal start.")]
        private void Journal_AddLocalJournal_Start(
            string virtualFileInternalName,
            string virtualFileDiskName,
            string virtualFileUploadName,
            string virtualFilePublicName,
            string virtualFileShareId,
            long virtualFileEndOfFile,
            FileAttributes virtualFileAttributes,
            ClientJournalEventType journalType,
            string journalOldName)
        {
            // Same guard pattern, checking Verbose with the JOURNALS keyword.
            if (IsEnabled(EventLevel.Verbose, Keywords.JOURNALS))
                WriteEvent(
                    EventIds.JOURNAL_ADD_LOCAL_JOURNAL_START,
                    virtualFileInternalName ?? NullStr,
                    virtualFileDiskName ?? NullStr,
                    virtualFileUploadName ?? NullStr,
                    virtualFilePublicName ?? NullStr,
                    virtualFileShareId ?? NullStr,
                    virtualFileEndOfFile,
                    virtualFileAttributes,
                    journalType,
                    journalOldName ?? NullStr);
        }

        /// <summary>
        /// Ends the add scope.
        /// </summary>
        [Event(
            EventIds.JOURNAL_ADD_LOCAL_JOURNAL_STOP,
            Version = 0,
            Keywords = Keywords.JOURNALS,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Stop,
            Task = Tasks.JOURNAL_ADD,
            Message = "Add local journal stop.")]
        private void Journal_AddLocalJournal_Stop()
        {
            WriteEvent(EventIds.JOURNAL_ADD_LOCAL_JOURNAL_STOP);
        }

        /// <summary>
        /// Send Start at Verbose, carrying only the share id.
        /// </summary>
        [Event(
            EventIds.JOURNAL_SEND_LOCAL_JOURNAL_START,
            Version = 0,
            Keywords = Keywords.JOURNALS,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Start,
            Task = Tasks.JOURNAL_SEND,
            Message = "Sending local journal start.")]
        private void Journal_SendLocalJournal_Start(
            string managedShareId)
        {
            // Unguarded because a single string goes through the typed WriteEvent(int, string)
            // overload.
            WriteEvent(
                EventIds.JOURNAL_SEND_LOCAL_JOURNAL_START,
                managedShareId ?? NullStr);
        }

        /// <summary>
        /// Ends the send scope that holds the per-journal Info events.
        /// </summary>
        [Event(
            EventIds.JOURNAL_SEND_LOCAL_JOURNAL_STOP,
            Version = 0,
            Keywords = Keywords.JOURNALS,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Stop,
            Task = Tasks.JOURNAL_SEND,
            Message = "Sending local journal stop.")]
        private void Journal_SendLocalJournal_Stop()
        {
            WriteEvent(EventIds.JOURNAL_SEND_LOCAL_JOURNAL_STOP);
        }

        // Report on one file (in iteration, so no start/stop trace)
        [Event(
            EventIds.JOURNAL_SEND_LOCAL_JOURNAL_INFO,
            Version = 0,
            Keywords = Keywords.JOURNALS,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Info,
            Task = Tasks.JOURNAL_SEND,
            Message = "Sending local journal info.")]
        private void Journal_SendLocalJournal(
            string virtualFileInternalName,
            string virtualFileDiskName,
            string virtualFileUploadName,
            string virtualFilePublicName,
            string virtualFileShareId,
            long virtualFileEndOfFile,
            FileAttributes virtualFileAttributes,
            string managedShareId,
            ClientJournalEventType journalType,
            DateTime journalCreateTime,
            string journalOldName,
            bool journalTransmitting,
            string journalUploadUrl)
        {
            // Thirteen values boxed only when the guard passes, since this can repeat for each
            // journal in a send.
            if (IsEnabled(EventLevel.Verbose, Keywords.JOURNALS))
                WriteEvent(
                    EventIds.JOURNAL_SEND_LOCAL_JOURNAL_INFO,
                    virtualFileInternalName ?? NullStr,
                    virtualFileDiskName ?? NullStr,
                    virtualFileUploadName ?? NullStr,
                    virtualFilePublicName ?? NullStr,
                    virtualFileShareId ?? NullStr,
                    virtualFileEndOfFile,
                    virtualFileAttributes,
                    managedShareId ?? NullStr,
                    journalType,
                    journalCreateTime,
                    journalOldName ?? NullStr,
                    journalTransmitting,
                    journalUploadUrl ?? NullStr);
        }

        /// <summary>
        /// Thirteen fields, without the disk name that the other journal events carry. The transmit
        /// date is a long, not a DateTime.
        /// </summary>
        [Event(
            EventIds.JOURNAL_SEND_FILE_JOURNAL_START,
            Version = 0,
            Keywords = Keywords.JOURNALS,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Start,
            Task = Tasks.JOURNAL_SENDFILE,
            Message = "Send local file journal start.")]
        private void Journal_SendFileJournal_Start(
            string virtualFileInternalName,
            string virtualFileUploadName,
            string virtualFilePublicName,
            string virtualFileShareId,
            long virtualFileEndOfFile,
            FileAttributes virtualFileAttributes,
            string eventTransmitId,
            string eventUploadUrl,
            string eventUserOrigin,
            ClientJournalEventType eventJournalType,
            long eventTransmitDate,
            string eventDeviceId,
            string managedShareId)
        {
            // Guarded like the other multi-field journal events.
            if (IsEnabled(EventLevel.Verbose, Keywords.JOURNALS))
                WriteEvent(
                    EventIds.JOURNAL_SEND_FILE_JOURNAL_START,
                    virtualFileInternalName ?? NullStr,
                    virtualFileUploadName ?? NullStr,
                    virtualFilePublicName ?? NullStr,
                    virtualFileShareId ?? NullStr,
                    virtualFileEndOfFile,
                    virtualFileAttributes,
                    eventTransmitId ?? NullStr,
                    eventUploadUrl ?? NullStr,
                    eventUserOrigin ?? NullStr,
                    eventJournalType,
                    eventTransmitDate,
                    eventDeviceId ?? NullStr,
                    managedShareId ?? NullStr);
        }

        /// <summary>
        /// Ends the send-file scope.
        /// </summary>
        [Event(
            EventIds.JOURNAL_SEND_FILE_JOURNAL_STOP,
            Version = 0,
            Keywords = Keywords.JOURNALS,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Stop,
            Task = Tasks.JOURNAL_SENDFILE,
            Message = "Send local file journal stop.")]
        private void Journal_SendFileJournal_Stop()
        {
            WriteEvent(EventIds.JOURNAL_SEND_FILE_JOURNAL_STOP);
        }

        [NonEvent]
        IDisposable ICoreTrace.TraceCompileJournals(LocalJournal localJournal, ManagedShare managedShare)
        {
            // Both localJournal and its vFile may be null. Each missing value gets a fixed
            // default: -1 for size, Normal for attributes, ErrorUnknown for type,
            // DateTime.MinValue for creation time and false for transmitting.
            var vf = localJournal?.vFile;
            Journal_Compile_Start(
                vf?.InternalName,
                vf?.DiskName,
                vf?.UploadName,
                vf?.PublicName,
                vf?.ShareId,
                vf?.EndOfFile ?? -1L,
                vf?.Attributes ?? FileAttributes.Normal,
                managedShare?.ShareId,
                localJournal?.LocalJournalType ?? ClientJournalEventType.ErrorUnknown,
                localJournal?.JournalCreate ?? DateTime.MinValue,
                localJournal?.OldName,
                localJournal?.Transmitting ?? false,
                localJournal?.UploadUrl);
            // Stop is written when the caller disposes the compile scope.
            return new ScopedTrace(
                Journal_Compile_Stop);
        }

        [NonEvent]
        IDisposable ICoreTrace.TraceAddLocalJournalEvent(VirtualFile virtualFile,
            ClientJournalEventType clientJournalEventType,
            string oldName)
        {
            // A null VirtualFile gives size -1 and Normal attributes; the event type and old name
            // pass through as given.
            Journal_AddLocalJournal_Start(
                virtualFile?.InternalName,
                virtualFile?.DiskName,
                virtualFile?.UploadName,
                virtualFile?.PublicName,
                virtualFile?.ShareId,
                virtualFile?.EndOfFile ?? -1L,
                virtualFile?.Attributes ?? FileAttributes.Normal,
                clientJournalEventType,
                oldName);
            // Ends the add scope on dispose.
            return new ScopedTrace(
                Journal_AddLocalJournal_Stop);
        }

        [NonEvent]
        IDisposable ICoreTrace.TraceSendLocalJournal(ManagedShare managedShare)
        {
            // Records only the share id at the start of a send. Each journal sent inside this
            // scope is reported by the two-argument overload below.
            Journal_SendLocalJournal_Start(managedShare?.ShareId);
            return new ScopedTrace(
                Journal_SendLocalJournal_Stop);
        }

        [NonEvent]
        void ICoreTrace.TraceSendLocalJournal(ManagedShare managedShare, LocalJournal localJournal)
        {
            // Overload without a disposable. It writes one Info event under the send task, with
            // the same thirteen fields and defaults as the compile trace.
            var vf = localJournal?.vFile;
            Journal_SendLocalJournal(
                vf?.InternalName,
                vf?.DiskName,
                vf?.UploadName,
                vf?.PublicName,
                vf?.ShareId,
                vf?.EndOfFile ?? -1L,
                vf?.Attributes ?? FileAttributes.Normal,
                managedShare?.ShareId,
                localJournal?.LocalJournalType ?? ClientJournalEventType.ErrorUnknown,
                localJournal?.JournalCreate ?? DateTime.MinValue,
                localJournal?.OldName,
                localJournal?.Transmitting ?? false,
                localJournal?.UploadUrl);
        }

        [NonEvent]
        IDisposable ICoreTrace.TraceSendFileJournal(FileJournalEvent fileJournalEvent,
            ManagedShare managedShare)
        {
            // Takes the virtual file from RfVirtualFile. A null event gives
            // default(ClientJournalEventType) for the type, where the local journal traces use
            // ErrorUnknown, and -1 for the transmit date.
            var vf = fileJournalEvent?.RfVirtualFile;
            Journal_SendFileJournal_Start(
                vf?.InternalName,
                vf?.UploadName,
                vf?.PublicName,
                vf?.ShareId,
                vf?.EndOfFile ?? -1L,
                vf?.Attributes ?? FileAttributes.Normal,
                fileJournalEvent?.TransmitId,
                fileJournalEvent?.UploadUrl,
                fileJournalEvent?.UserOrigin,
                fileJournalEvent?.ClientJournalEventType ?? default(ClientJournalEventType),
                fileJournalEvent?.TransmitDate ?? -1L,
                fileJournalEvent?.DeviceId,
                managedShare?.ShareId);
            // Ends the send-file scope on dispose.
            return new ScopedTrace(
                Journal_SendFileJournal_Stop);
        }

        #endregion
        #region LegacyTraceSupport

        /// <summary>
        /// The legacy events share one shape: nine strings, of which only operation and details
        /// appear in the message, while the share and file names are payload only. They differ only
        /// in ID and level.
        /// </summary>
        [Event(
            EventIds.LEGACY_TRACE_LOG_ALWAYS,
            Version = 0,
            Keywords = Keywords.LEGACY_TRACE,
            Level = EventLevel.LogAlways,
            Opcode = EventOpcode.Info,
            Task = EventTask.None,
            Message = "{0} : {1}")]
        private void LegacyTraceMessage_LogAlways(
            string operation,
            string details,
            string shareId,
            string shareName,
            string shareNameInternal,
            string filePublicName,
            string fileInternalName,
            string fileDiskName,
            string fileUploadName)
        {
            // Nine strings exceed the typed overloads, so this uses the object[] overload. The
            // enablement check happens earlier, in TraceLegacyMessage.
            WriteEvent(
                EventIds.LEGACY_TRACE_LOG_ALWAYS,
                operation ?? NullStr,
                details ?? NullStr,
                shareId ?? NullStr,
                shareName ?? NullStr,
                shareNameInternal ?? NullStr,
                filePublicName ?? NullStr,
                fileInternalName ?? NullStr,
                fileDiskName ?? NullStr,
                fileUploadName ?? NullStr);
        }

        // Log an error message to tag processes halting on error
        [Event(
            EventIds.LEGACY_TRACE_CRITICAL,
            Version = 0,
            Keywords = Keywords.LEGACY_TRACE,
            Level = EventLevel.Critical,
            Opcode = EventOpcode.Info,
            Task = EventTask.None,
            Message = "{0} : {1}")]
        private void LegacyTraceMessage_Critical(
            string operation,
            string details,
            string shareId,
            string shareName,
            string shareNameInternal,
            string filePublicName,
            string fileInternalName,
            string fileDiskName,
            string fileUploadName)
        {
            // Same nine-string payload at Critical level.
            WriteEvent(
                EventIds.LEGACY_TRACE_CRITICAL,
                operation ?? NullStr,
                details ?? NullStr,
                shareId ?? NullStr,
                shareName ?? NullStr,
                shareNameInternal ?? NullStr,
                filePublicName ?? NullStr,
                fileInternalName ?? NullStr,
                fileDiskName ?? NullStr,
                fileUploadName ?? NullStr);
        }

        // Log an error message
        [Event(
            EventIds.LEGACY_TRACE_ERROR,
            Version = 0,
            Keywords = Keywords.LEGACY_TRACE,
            Level = EventLevel.Error,
            Opcode = EventOpcode.Info,
            Task = EventTask.None,
            Message = "{0} : {1}")]
        private void LegacyTraceMessage_Error(
            string operation,
            string details,
            string shareId,
            string shareName,
            string shareNameInternal,
            string filePublicName,
            string fileInternalName,
            string fileDiskName,
            string fileUploadName)
        {
            // Same nine-string payload at Error level.
            WriteEvent(
                EventIds.LEGACY_TRACE_ERROR,
                operation ?? NullStr,
                details ?? NullStr,
                shareId ?? NullStr,
                shareName ?? NullStr,
                shareNameInternal ?? NullStr,
                filePublicName ?? NullStr,
                fileInternalName ?? NullStr,
                fileDiskName ?? NullStr,
                fileUploadName ?? NullStr);
        }

        // Log a warning
        [Event(
            EventIds.LEGACY_TRACE_WARNING,
            Version = 0,
            Keywords = Keywords.LEGACY_TRACE,
            Level = EventLevel.Warning,
            Opcode = EventOpcode.Info,
            Task = EventTask.None,
            Message = "{0} : {1}")]
        private void LegacyTraceMessage_Warning(
            string operation,
            string details,
            string shareId,
            string shareName,
            string shareNameInternal,
            string filePublicName,
            string fileInternalName,
            string fileDiskName,
            string fileUploadName)
        {
            // Same nine-string payload at Warning level.
            WriteEvent(
                EventIds.LEGACY_TRACE_WARNING,
                operation ?? NullStr,
                details ?? NullStr,
                shareId ?? NullStr,
                shareName ?? NullStr,
                shareNameInternal ?? NullStr,
                filePublicName ?? NullStr,
                fileInternalName ?? NullStr,
                fileDiskName ?? NullStr,
                fileUploadName ?? NullStr);
        }

        // Statefull tail end call level. Expected to generate significant call volume
        [Event(
            EventIds.LEGACY_TRACE_INFORMATIONAL,
            Version = 0,
            Keywords = Keywords.LEGACY_TRACE,
            Level = EventLevel.Informational,
            Opcode = EventOpcode.Info,
            Task = EventTask.None,
            Message = "{0} : {1}")]
        private void LegacyTraceMessage_Informational(
            string operation,
            string details,
            string shareId,
            string shareName,
            string shareNameInternal,
            string filePublicName,
            string fileInternalName,
            string fileDiskName,
            string fileUploadName)
        {
            // Same nine-string payload at Informational level.
            WriteEvent(
                EventIds.LEGACY_TRACE_INFORMATIONAL,
                operation ?? NullStr,
                details ?? NullStr,
                shareId ?? NullStr,
                shareName ?? NullStr,
                shareNameInternal ?? NullStr,
                filePublicName ?? NullStr,
                fileInternalName ?? NullStr,
                fileDiskName ?? NullStr,
                fileUploadName ?? NullStr);
        }

        // Highest possible verbosity.
        [Event(
            EventIds.LEGACY_TRACE_VERBOSE,
            Version = 0,
            Keywords = Keywords.LEGACY_TRACE,
            Level = EventLevel.Verbose,
            Opcode = EventOpcode.Info,
            Task = EventTask.None,
            Message = "{0} : {1}")]
        private void LegacyTraceMessage_Verbose(
            string operation,
            string details,
            string shareId,
            string shareName,
            string shareNameInternal,
            string filePublicName,
            string fileInternalName,
            string fileDiskName,
            string fileUploadName)
        {
            // Same nine-string payload at Verbose level.
            WriteEvent(
                EventIds.LEGACY_TRACE_VERBOSE,
                operation ?? NullStr,
                details ?? NullStr,
                shareId ?? NullStr,
                shareName ?? NullStr,
                shareNameInternal ?? NullStr,
                filePublicName ?? NullStr,
                fileInternalName ?? NullStr,
                fileDiskName ?? NullStr,
                fileUploadName ?? NullStr);
        }

        [NonEvent]
        void ICoreTrace.TraceLegacyMessage(
            VirtualFile file,
            string operation,
            string parms,
            LegacyTraceSeverity severity)
        {
            // Converts first because the enablement test needs an EventLevel. For example, Ts_20
            // maps to Warning, so the event is only built when a session has the legacy keyword at
            // Warning, Informational or Verbose.
            var sev = ConvertLegacySeverity(severity);
            // Skips reading every name property when nobody listens at this level.
            if (IsEnabled(sev, Keywords.LEGACY_TRACE))
            {
                // A null file, or a file without a ManagedShare, leaves the matching names null;
                // the event methods turn them into the marker.
                var managedShare = file?.ManagedShare;
                var shareId = managedShare?.ShareId;
                var shareName = managedShare?.ShareName;
                var shareNameInternal = managedShare?.InternalName;
                var filePublicName = file?.PublicName;
                var fileInternalName = file?.InternalName;
                var fileDiskName = file?.DiskName;
                var fileUploadName = file?.UploadName;
                // Dispatches to the event whose declared level equals sev, so the level recorded
                // in the trace is the converted severity.
                switch (sev)
                {
                    // Reached for Ts_99, which any session with the legacy keyword receives
                    // whatever its level.
                    case EventLevel.LogAlways:
                        LegacyTraceMessage_LogAlways(
                            operation,
                            parms,
                            shareId,
                            shareName,
                            shareNameInternal,
                            filePublicName,
                            fileInternalName,
                            fileDiskName,
                            fileUploadName);
                        break;
                    // Reached for Ts_50 and Ts_77.
                    case EventLevel.Critical:
                        LegacyTraceMessage_Critical(
                            operation,
                            parms,
                            shareId,
                            shareName,
                            shareNameInternal,
                            filePublicName,
                            fileInternalName,
                            fileDiskName,
                            fileUploadName);
                        break;
                    // Reached for Ts_30 and for any severity the converter does not list.
                    case EventLevel.Error:
                        LegacyTraceMessage_Error(
                            operation,
                            parms,
                            shareId,
                            shareName,
                            shareNameInternal,
                            filePublicName,
                            fileInternalName,
                            fileDiskName,
                            fileUploadName);
                        break;
                    // Reached only for Ts_20.
                    case EventLevel.Warning:
                        LegacyTraceMessage_Warning(
                            operation,
                            parms,
                            shareId,
                            shareName,
                            shareNameInternal,
                            filePublicName,
                            fileInternalName,
                            fileDiskName,
                            fileUploadName);
                        break;
                    // Reached for Ts_10, Ts_13, Ts_15 and Ts_18.
                    case EventLevel.Informational:
                        LegacyTraceMessage_Informational(
                            operation,
                            parms,
                            shareId,
                            shareName,
                            shareNameInternal,
                            filePublicName,
                            fileInternalName,
                            fileDiskName,
                            fileUploadName);
                        break;
                    // Reached for Ts_2 and Ts_5, the most verbose legacy severities.
                    case EventLevel.Verbose:
                        LegacyTraceMessage_Verbose(
                            operation,
                            parms,
                            shareId,
                            shareName,
                            shareNameInternal,
                            filePublicName,
                            fileInternalName,
                            fileDiskName,
                            fileUploadName);
                        break;
                    // You should never get default because, from this function, you are converting out of the Severity enum (not EventTypes)
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// True when any session enables LEGACY_TRACE at any level, because LogAlways passes every
        /// level check. Callers can test it before building the operation and parms strings.
        /// </summary>
        bool ICoreTrace.TraceLegacyMessageEnabled =>
            IsEnabled(EventLevel.LogAlways, Keywords.LEGACY_TRACE);

        /// <summary>
        /// Maps LegacyTraceSeverity members onto the six EventLevel values the dispatch switch
        /// handles, so TraceLegacyMessage always finds a matching case.
        /// </summary>
        private static EventLevel ConvertLegacySeverity(LegacyTraceSeverity sev)
        {
            switch (sev)
            {
                case LegacyTraceSeverity.Ts_2:
                case LegacyTraceSeverity.Ts_5:
                    return EventLevel.Verbose;
                case LegacyTraceSeverity.Ts_10:
                case LegacyTraceSeverity.Ts_13:
                case LegacyTraceSeverity.Ts_15:
                case LegacyTraceSeverity.Ts_18:
                    return EventLevel.Informational;
                case LegacyTraceSeverity.Ts_20:
                    return EventLevel.Warning;
                case LegacyTraceSeverity.Ts_30:
                    return EventLevel.Error;
                case LegacyTraceSeverity.Ts_50:
                case LegacyTraceSeverity.Ts_77:
                    return EventLevel.Critical;
                case LegacyTraceSeverity.Ts_99:
                    return EventLevel.LogAlways;
            }

            // Any severity not listed above, including values cast from numbers that match no
            // member, is traced as Error.
            return EventLevel.Error;
        }

        #endregion
    }
}
