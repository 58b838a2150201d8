-- Version 2: the share reader looks files up by their parent.
CREATE INDEX IF NOT EXISTS [IX_VirtualFileDataModels_ParentId] ON [VirtualFileDataModels] ([ParentId]);
PRAGMA user_version = 2;
