-- Version 1: the session log is read, paged and purged by CreationDate.
CREATE INDEX IF NOT EXISTS [IX_SessionEvents_CreationDate] ON [SessionEvents] ([CreationDate]);
PRAGMA user_version = 1;
