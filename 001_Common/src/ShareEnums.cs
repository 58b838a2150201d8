namespace Common
{
    /// <summary>
    /// Access to a share, ordered by strength (compared with &gt;=).
    /// </summary>
    public enum ACLType
    {
        /// <summary>
        /// Unknown is 0, the default value, and compares below every real access level.
        /// </summary>
        Unknown,
        None,
        R,
        ReadOnly,
        Guest
    }

    public enum ShareShareRights
    {
    }

    public enum FileShareRights
    {
    }

    public enum SharingOrigin
    {
    }

    public enum ShareType
    {
        Share,
        Subshare,
        Team,
        Kiosk
    }

    public enum AssociationType
    {
        Connectus,
        CompanyAdministrator
    }

    public enum ManagedShareStatusCodes
    {
        /// <summary>
        /// Unknown is 0, the value of a status that was never set.
        /// </summary>
        Unknown,
        Initialising,
        Ok,
        Active,
        Idel,
        Online,
        MountedOnline,
        Offline,
        Syncing,
        Catchuping,
        ProcessingChanges,
        PerformingUpDownLoading,
        Failure
    }

    public enum SyncType
    {
        None,
        Yes,
        No,
        DownloadOnce,
        Idle,
        Sync,
        SyncLocal,
        Uploading
    }

    /// <summary>
    /// Journal entries: the server's (Create … AccessChange) and the client's own local ones.
    /// </summary>
    public enum ClientJournalEventType
    {
        /// <summary>
        /// ErrorUnknown is 0, the default of an unset field.
        /// </summary>
        ErrorUnknown,
        Create,
        Update,
        Delete,
        Rename,
        RenameComplete,
        RenameVirtualFileEvent,
        Data,
        Conflict,
        OpenedNew,
        UploadComplet,
        ResetJorunal,
        JournalCatchUp,
        CatchUp,
        CatchUpNeeded,
        LockFile,
        UnlockFile,
        LockUpdate,
        LockDel,
        AccessChange,
        /// <summary>
        /// Members are numbered by position; inserting one renumbers every type after it.
        /// </summary>
        LocalAdd,
        LocalUpdate,
        LocalDelete,
        LocalMove,
        LocalIrrelevantAdd,
        LocalIrrelevantUpdate,
        LocalFileCreate,
        LocalFileDelete
    }
}
