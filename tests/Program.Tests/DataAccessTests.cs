/*
 * Checks the SQLite storage on a real database file whose path comes from the client
 * configuration. Session events are saved as start and end pushes, merged into open rows, paged
 * newest first, filtered, and cleared; a page that is asked for again reflects new and deleted
 * rows. An empty database file gets its schema scripts on first use. A share with its ACL,
 * journals and file tree is written and read back whole, and a second write reflects renames and
 * removals. Small helpers build events keyed by file id and a tree of nodes with their parent ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using DataAccess;
using DataAccess.Models;
using DataAccess.ShareDataAccess;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// 017 on a real SQLite file in a fresh folder; the path comes from the client configuration.
    /// </summary>
    public class DataAccessTests
    {
        /// <summary>
        /// A new instance runs each test, so each test gets its own folder and database file.
        /// </summary>
        private readonly ClientPcConfigurationManager _config = new ClientPcConfigurationManager(null,
            Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "ClientPcConfiguration.cfg"));

        public DataAccessTests()
        {
            // Writes the configuration to disk before any store opens the database it names.
            _config.SaveClientPcConfigFile();
        }

        [Fact]
        public void SessionEvents_AreSaved_PagedNewestFirst_AndPurged()
        {
            var log = new SessionDataAccess(_config);
            var now = DateTime.Now;
            // f1, f2 and f3 start 9, 8 and 7 minutes ago, so f3 is the newest.
            for (int i = 1; i <= 3; i++)
                log.Save(Event("f" + i, ActionType.Upload, now.AddMinutes(i - 10)), true);
            // This event is 20 days old and does not show up in any result below, while the
            // pending event of the same age does.
            log.Save(Event("old", ActionType.Download, now.AddDays(-20)), true);
            var pendingOld = Event("pending", ActionType.Download, now.AddDays(-20));
            pendingOld.IsPendingTransfer = true;
            log.Save(pendingOld, true);
            // An end push matches the open f1 row by file id; its start time is left at MinValue.
            var end = Event("f1", ActionType.Upload, DateTime.MinValue);
            end.EndTime = now;
            log.Save(end, false);

            // Page 1 with a size of 2: f3, f2.
            Assert.Equal(new[] { "f3", "f2" }, Names(log.GetCurrentSessionEvents(null, false, false, 1, 2, true)));
            // Page 2: f1, then the old pending event.
            Assert.Equal(new[] { "f1", "pending" }, Names(log.GetCurrentSessionEvents(null, false, false, 2, 2, true)));
            // Four visible events at 2 per page make 2 pages.
            Assert.Equal(2, log.GetMaxNumberOfPages(null, false, false, 2));
            // The third flag leaves out f1, the only one with an end; the order is not checked, so
            // the names are sorted.
            Assert.Equal(new[] { "f2", "f3", "pending" }, Names(log.GetCurrentSessionEvents(null, false, true, 1, 10, true)).OrderBy(n => n));

            Assert.Equal(new[] { "f3", "f2", "f1", "pending" }, Names(log.GetAllSessionEvents(null, false, false)));

            log.Clear();
            Assert.Empty(log.GetAllSessionEvents(null, false, false));
        }

        [Fact]
        public void CachedPage_ShowsNewAndDeletedEvents()
        {
            var log = new SessionDataAccess(_config);
            var now = DateTime.Now;
            log.Save(Event("f1", ActionType.Upload, now.AddMinutes(-2)), true);
            // The last argument is false here, the form the session log uses when it refreshes a
            // page.
            Assert.Equal(new[] { "f1" }, Names(log.GetCurrentSessionEvents(null, false, false, 1, 10, false)));

            // The same page asked for again, as the session log refreshes it: newest first.
            log.Save(Event("f2", ActionType.Upload, now.AddMinutes(-1)), true);
            Assert.Equal(new[] { "f2", "f1" }, Names(log.GetCurrentSessionEvents(null, false, false, 1, 10, false)));

            var deleted = Event("f2", ActionType.Upload, DateTime.MinValue);
            deleted.IsDeleted = true;
            // An end push flagged as deleted takes the row off the page.
            log.Save(deleted, false);
            Assert.Equal(new[] { "f1" }, Names(log.GetCurrentSessionEvents(null, false, false, 1, 10, false)));

            // A page whose query fails shows nothing, not the page before it.
            _config.Configuration.LocalStorageConnectionString = Path.Combine(_config.Configuration.LocalStorageConnectionString, "missing.db");
            Assert.Empty(log.GetCurrentSessionEvents(null, false, false, 2, 10, false));
        }

        [Fact]
        public void Save_MergesIntoOpenRows()
        {
            var log = new SessionDataAccess(_config);
            var created = Event("f1", ActionType.FileCreate, DateTime.MinValue);
            created.CreationDate = DateTime.Now;
            // Opens a row through an end push with a creation date and no start time.
            log.Save(created, false);
            var update = Event("f1", ActionType.FileUpdate, DateTime.Now);
            update.SizeInBytes = 42;
            // A start push for the same file merges into the open row: the row keeps FileCreate
            // and takes the new size.
            log.Save(update, true);

            var row = Assert.Single(log.GetAllSessionEvents(null, false, false));
            Assert.Equal(ActionType.FileCreate, row.ActionType);
            Assert.Equal(42, row.SizeInBytes);

            var failedEnd = Event("f1", ActionType.FileCreate, DateTime.MinValue);
            failedEnd.EndTime = DateTime.Now;
            failedEnd.ErrorMessage = "disk full";
            // An end that carries an error stores the message but leaves the end time at MinValue.
            log.Save(failedEnd, false);

            // Filtered to FileCreate with both flags set, the row is still found.
            row = Assert.Single(log.GetAllSessionEvents(new List<ActionType> { ActionType.FileCreate }, true, true));
            Assert.Equal("disk full", row.ErrorMessage);
            Assert.Equal(DateTime.MinValue, row.EndTime);
        }

        [Fact]
        public void EmptyDatabaseFile_GetsInitialScript_ThenNumberedScriptsInOrder()
        {
            var path = _config.Configuration.LocalStorageConnectionString;
            // A zero-byte file, so nothing of the schema exists yet.
            File.WriteAllBytes(path, new byte[0]);

            // The first save is what creates the schema.
            new SessionDataAccess(_config).Save(Event("f1", ActionType.Upload, DateTime.Now), true);

            using (var context = new SqLiteDbContext(path))
            {
                // After the initial and numbered scripts, the file's user version is 2.
                Assert.Equal(2, context.Database.SqlQuery<int>("PRAGMA user_version").First());
                Assert.Equal(1, context.SessionEvents.Count());
                // Two indexes with the IX_ prefix exist after the scripts.
                Assert.Equal(2, context.Database.SqlQuery<int>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND name LIKE 'IX_%'").First());
            }
        }

        [Fact]
        public void Share_IsWrittenAndReadBackWhole()
        {
            var child = Node("c1", "notes.txt", "sub");
            var sub = Folder("sub", "Docs", "root", child);
            // Tree: root holds the Docs folder and a.txt; Docs holds notes.txt. Each node names
            // its parent's internal name.
            var root = Folder("root", "Share", "Root", sub, Node("f1", "a.txt", "root"));
            var share = new ManagedShare
            {
                ShareId = "s1",
                ShareName = "Team",
                ShareType = ShareType.Team,
                ShareAcl = new ShareACL { ShareId = "s1", AclToken = "acl", AclType = ACLType.ReadOnly, ByUserId = "u1" },
                LocalClientJournals = new List<LocalJournal> { new LocalJournal { OldName = "old.txt", UploadUrl = "up", JournalCreate = DateTime.Now } },
                Fileshare = root
            };

            new SqliteShareWriter(_config.Configuration).WriteShare(share);
            var read = Assert.Single(new SqliteShareReader(_config.Configuration).GetShares());

            Assert.Equal("Team", read.ShareName);
            Assert.Equal(ShareType.Team, read.ShareType);
            Assert.Equal("acl", read.ShareAcl.AclToken);
            Assert.Equal(ACLType.ReadOnly, read.ShareAcl.AclType);
            Assert.Equal("old.txt", Assert.Single(read.LocalClientJournals).OldName);
            Assert.Equal("root", read.Fileshare.InternalName);
            // Sorted by ordinal comparison, so "Docs" comes before "a.txt".
            Assert.Equal(new[] { "Docs", "a.txt" }, read.Fileshare.Context.mFileList.Select(f => f.PublicName).OrderBy(n => n, StringComparer.Ordinal));
            var docs = read.Fileshare.Context.mFileList.Single(f => f.PublicName == "Docs");
            Assert.Equal("notes.txt", Assert.Single(docs.Context.mFileList).PublicName);

            child.PublicName = "renamed.txt";
            // Removes a.txt, the second child added to root.
            root.Context.mFileList.RemoveAt(1);
            new SqliteShareWriter(_config.Configuration).WriteShare(share);
            read = Assert.Single(new SqliteShareReader(_config.Configuration).GetShares());
            docs = Assert.Single(read.Fileshare.Context.mFileList);
            // The second write drops a.txt and stores the new name.
            Assert.Equal("renamed.txt", Assert.Single(docs.Context.mFileList).PublicName);
        }

        /// <summary>
        /// File id and file name are the same, so the assertions can use either.
        /// </summary>
        private static SessionEvent Event(string fileId, ActionType action, DateTime start) =>
            new SessionEvent { FileId = fileId, FileName = fileId, ActionType = action, StartTime = start };

        /// <summary>
        /// Materialised, so results are read once at the call and compare as sequences.
        /// </summary>
        private static IEnumerable<string> Names(IEnumerable<SessionEvent> events) => events.Select(e => e.FileId).ToList();

        /// <summary>
        /// Every node gets its own enumeration context, so Folder can add children to it.
        /// </summary>
        private static VirtualFile Node(string id, string name, string parent) =>
            new VirtualFile { ShareId = "s1", InternalName = id, PublicName = name, ParrentId = parent, Context = new DirectoryEnumerationContext() };

        private static VirtualFile Folder(string id, string name, string parent, params VirtualFile[] children)
        {
            var folder = Node(id, name, parent);
            folder.Attributes = FileAttributes.Directory;
            foreach (var child in children)
                folder.Context.mFileList.Add(child);
            return folder;
        }
    }
}
