-- Full schema of the EF model (SqLiteDbContext). It runs only when the database file holds no
-- table at all; the numbered scripts follow.

CREATE TABLE [VirtualFileDataModels] (
  [Id] nvarchar NOT NULL,
  [ParentId] nvarchar,
  [ShareId] nvarchar,
  [DiskName] nvarchar,
  [LocalTemporaryID] nvarchar,
  [Mime] nvarchar,
  [EndOfFile] integer NOT NULL,
  [AllocationSize] integer NOT NULL,
  [LocalPos] integer NOT NULL,
  [PublicName] nvarchar,
  [CreationTime] datetime NOT NULL,
  [LastAccessTime] datetime NOT NULL,
  [LastWriteTime] datetime NOT NULL,
  [Attributes] int NOT NULL,
  [UploadUrl] nvarchar,
  [UploadName] nvarchar,
  [ArchivedFullName] nvarchar,
  [Tick] int NOT NULL,
  [Local] bit NOT NULL,
  [LocalDate] datetime NOT NULL,
  [User] nvarchar,
  [OfficeFix] nvarchar,
  [Deleted] bit NOT NULL,
  [ItMine] bit NOT NULL,
  [Sync] int NOT NULL,
  [ChangeTrigger] bit NOT NULL,
  [Hash] nvarchar,
  [CancelDownload] bit NOT NULL,
  [CancelDownloadTime] datetime NOT NULL,
  [Logged] bit NOT NULL,
  PRIMARY KEY ([Id]),
  FOREIGN KEY ([ParentId]) REFERENCES [VirtualFileDataModels] ([Id]),
  FOREIGN KEY ([ShareId]) REFERENCES [ShareDataModels] ([Id])
);

CREATE TABLE [ShareDataModels] (
  [Id] nvarchar NOT NULL,
  [ParentShareId] nvarchar,
  [Name] nvarchar,
  [AssociationType] int NOT NULL,
  [SharingOrigin] int NOT NULL,
  [InternalName] nvarchar,
  [ShareType] int NOT NULL,
  [LastAppliedJournalTick] int NOT NULL,
  [Status] int NOT NULL,
  [ShareChanged] bit NOT NULL,
  [TransmitId] nvarchar,
  [TransmitTimeout] datetime NOT NULL,
  [TransmitCounter] int NOT NULL,
  [AliasName] nvarchar,
  [Online] bit NOT NULL,
  [SharePath] nvarchar,
  [LastUpdate] integer NOT NULL,
  [GateWayUrl] nvarchar,
  [DomainId] nvarchar,
  [LastReceive] datetime NOT NULL,
  [CompanyName] nvarchar,
  [CompanyId] nvarchar,
  [ShareAcl_Id] nvarchar NOT NULL,
  PRIMARY KEY ([Id]),
  FOREIGN KEY ([ShareAcl_Id]) REFERENCES [AclDataModels] ([Id]) ON DELETE CASCADE,
  FOREIGN KEY ([ParentShareId]) REFERENCES [ShareDataModels] ([Id])
);

CREATE TABLE [LocalJournalDataModels] (
  [Id] nvarchar NOT NULL,
  [ShareId] nvarchar NOT NULL,
  [LocalJournalType] int NOT NULL,
  [JournalCreate] datetime NOT NULL,
  [OldName] nvarchar,
  [Transmitting] bit NOT NULL,
  [UploadUrl] nvarchar,
  PRIMARY KEY ([Id]),
  FOREIGN KEY ([ShareId]) REFERENCES [ShareDataModels] ([Id]) ON DELETE CASCADE
);

CREATE TABLE [AclDataModels] (
  [Id] nvarchar NOT NULL,
  [AclType] int NOT NULL,
  [ShareShareRights] int NOT NULL,
  [FileShareRights] int NOT NULL,
  [AclToken] nvarchar,
  [ByUserId] nvarchar,
  PRIMARY KEY ([Id])
);

CREATE TABLE [SessionEvents] (
  [Id] INTEGER PRIMARY KEY AUTOINCREMENT,
  [FileId] nvarchar,
  [ActionType] int NOT NULL,
  [SizeInBytes] integer NOT NULL,
  [CreationDate] datetime NOT NULL,
  [StartTime] datetime NOT NULL,
  [EndTime] datetime NOT NULL,
  [FileName] nvarchar,
  [FilePath] nvarchar,
  [IsFolder] bit NOT NULL,
  [IsPublicLink] bit NOT NULL,
  [ErrorMessage] nvarchar,
  [Message] nvarchar,
  [Cancelled] bit NOT NULL,
  [IsPendingTransfer] bit NOT NULL,
  [IsDeleted] bit NOT NULL
);

CREATE TABLE [VirtualFileDataModelShareDataModels] (
  [VirtualFileDataModel_Id] nvarchar NOT NULL,
  [ShareDataModel_Id] nvarchar NOT NULL,
  PRIMARY KEY ([VirtualFileDataModel_Id], [ShareDataModel_Id]),
  FOREIGN KEY ([VirtualFileDataModel_Id]) REFERENCES [VirtualFileDataModels] ([Id]) ON DELETE CASCADE,
  FOREIGN KEY ([ShareDataModel_Id]) REFERENCES [ShareDataModels] ([Id]) ON DELETE CASCADE
);
