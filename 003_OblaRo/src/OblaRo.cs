using System;
using System.Net;
using System.Resources;
using System.Security.Permissions;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Security.Cryptography;

using callback.CBFSConnect;

using Common;
using DataAccess;
using Foundation.Logging;
using OblaRo.DeviceId;
using OblaRo.Tracing;
using OblaRo.VirtualDriveManagement;

namespace OblaRo
{
    #region Data Structure

    /// <summary>
    /// Share is pinned to zero so a default value means Share.
    /// </summary>
    public enum IconType
    {
        Share = 0,
        Sync,
    }

    public enum Validated
    {
        NotValidated,
        PasswordExpired,
        PasswordMustChange,
        ConnectionProblem,
        Validated,
        DeviceNotFound,
        TwoFactorCodeNeed,
        DeviceNotValidated
    }

    /// <summary>
    /// Offline is zero, so a default-initialised status reads as offline.
    /// </summary>
    public enum GeneralNetworkStatusCodes
    {
        Offline = 0,
        Online,
        OfflinePowerline,
    }

    internal enum MailConfigurationType
    {
        Default,
        Mandrill,
        MailServerConfiguration,
    }

    internal enum SkinningLevel
    {
        Allowed,
        Disallowed,
    }

    internal enum Permission
    {
        Allowed,
        Disallowed,
    }

    internal enum ResellerDesignType
    {
        Classic,
        Flat,
    }

    public enum ResellerStatus
    {
        Activated,
        Deactivated,
        Deleted,
        Trial,
    }

    internal enum NotificationType
    {
        None,
    }

    /// <summary>
    /// Values are explicit, so existing numbers must not be renumbered when adding members.
    /// </summary>
    internal enum CreationOrigin
    {
        NotSet = 0,
        ExternalApplication = 1,
        IxreVex2015WebInterface = 2,
        OdinAps = 3,
        Whmcs = 4,
    }

    internal enum PartnerType
    {
        Own = 0,
        Sub,
    }

    /// <summary>
    /// This are the valid reasons to respond with that must be used to communicate with the server. A text reason can be added if needed.
    /// Reasons with comments is only used for file events as well as their respective reasons.
    /// </summary>
    internal enum FileResponseCode
    {
        //Generic
        /// <summary>
        /// The user has no access to the path given.
        /// </summary>
        DeniedAccess,

        /// <summary>
        /// The operation was performed as requested without any problems
        /// </summary>
        Success,
        /// <summary>
        /// The operation tried to perform something already perfromed, and it was only a problem at the time of the request.
        /// </summary>
        Conflict,
        Duplicate,
        NoRequest,
        NotYetImplemented,
        InsufficientData,
        AlreadyExist,
        FailedTalkingToServer,

        /// <summary>
        /// The filepath is listed to be skipped during journal processing. This will only happen if the underlying file has changed before processing the deletion.
        /// </summary>
        IgnoreDelete,
        EntityNotFound,
        StorageLimitExceeded,
        IllegalCharacters,
        //For file events
        /// <summary>
        /// The path of the file does not exist in directory structure and the event should be ignored.
        /// </summary>
        ParentNotFound,
        JournalAlreadyExists,
        FileIsLocked,
        BadRange,
        /// <summary>
        /// Only used if we see a event that is not a create event, and we have started a new file journal that is not a create file journal.
        /// </summary>
        MissingCreateEvent,
        /// <summary>
        /// Temporary code returned when a client tried to lock the file that is currently locked to somebody else.
        /// </summary>
        OneFileLockHack
    }

    /// <summary>
    /// Each member is a distinct bit, so several reasons can be combined in one value; None (zero)
    /// means no bit is set.
    /// </summary>
    [Flags]
    internal enum UploadBlackListState
    {
        None = 0,
        ThumbsDb = 0x0001,
        DesktopIni = 0x0002,
        Identifier = 0x0004,
        Hidden = 0x0008,
        Mdb = 0x0010,
        StartsWithTilde = 0x0020,
        StartsWithDotTilde = 0x0040,
        HaveTildeInExtension = 0x0080,
        Tmp = 0x0100,
        /// <summary>
        /// New members need the next unused bit, 0x0400, to stay combinable.
        /// </summary>
        Partial = 0x0200,
    }

    /// <summary>
    /// Order fixes the underlying numbers; append new languages at the end.
    /// </summary>
    internal enum Language
    {
        EN,
        DE,
        DA,
        ES,
        FR,
        IT,
        NL,
        NO,
        PL,
        PT,
        BP,
        RU,
        TR,
        ZH,
        TC,
        JA,
        FI,
        SE,
        CZ,
        HE,
    }

    /// <summary>
    /// Values are implicit, so appending keeps existing numbers stable.
    /// </summary>
    public enum LogUploadErrorType
    {
        /// <summary>
        /// Got a response, but the code indicated an error.
        /// </summary>
        ResponseNotSuccess,
        /// <summary>
        /// Tried to pass a upload event for a file we havent're got the create event for.
        /// </summary>
        MissingCreateEvent,
        /// <summary>
        /// Did we get a bad response when talking to the server regarding the range event?
        /// </summary>
        BadRangeError,
        BadRequest,
        /// <summary>
        /// A web exeption happendned with response.
        /// </summary>
        WebException,
        NotWebException,
        EntityNotFound,
        UploadNameIsNull,
        WrongRange,
        WrongRange2,
    }

    #endregion
}
