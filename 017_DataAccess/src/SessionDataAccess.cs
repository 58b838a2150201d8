/*
 * Records file-action session events in a local SQLite store through SqLiteDbContext and serves
 * them back filtered, paged and partly cached. Save either inserts an event or updates the newest
 * open event for the same file and action type, then patches or clears the in-memory page cache.
 * GetCurrentSessionEvents re-queries only when its arguments change, the cache is stale or noCache
 * is set, and GetMaxNumberOfPages counts the same filter to size the pager. Most public methods
 * hold a static lock around their database work, and GetAllSessionEvents purges expired rows
 * before it reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using DataAccess.Models;

namespace DataAccess
{
    public class SessionDataAccess
    {
        private readonly ClientPcConfigurationManager _configurationManager;
        /// <summary>
        /// ClearExpiredSessionLogs deletes rows created more than this many days ago, unless they
        /// are still pending transfer.
        /// </summary>
        private const int DaysToKeepLogs = 14;
        /// <summary>
        /// Upper bound on entries reachable through paging; both the page count and each page's
        /// take are clipped to it.
        /// </summary>
        private const int TopNumberOfEntries = 800;
        /// <summary>
        /// Width of the "current session" window, counted back from local now.
        /// </summary>
        private const int SessionDurationInHours = 12;
        /// <summary>
        /// Holds only the last page fetched by GetCurrentSessionEvents; Save edits matching entries
        /// in place or empties it.
        /// </summary>
        private List<SessionEvent> _cache;
        /// <summary>
        /// Set by ClearCache so the next GetCurrentSessionEvents call queries the database even if
        /// its arguments match.
        /// </summary>
        private bool _cacheStale;

        public SessionDataAccess(ClientPcConfigurationManager configurationManager)
        {
            _configurationManager = configurationManager;
            _cache = new List<SessionEvent>();
        }

        /// <summary>
        /// Arguments of the last cached query. The action-type list is compared by reference, so a
        /// new list with the same contents still forces a query.
        /// </summary>
        private bool _onlyErrorsParamValue;
        private bool _incompleteParamValue;
        private int _pageNumberParamValue;
        private int _pageLengthParamValue;
        private IList<ActionType> _actionTypesParamValue;

        /// <summary>
        /// Static, so the locked sections of every instance are serialized against each other,
        /// while each instance keeps its own cache.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// start is true when an action begins and false when it ends; every path saves through one
        /// context inside the lock.
        /// </summary>
        public void Save(SessionEvent sessionEvent, bool start)
        {
            lock (_lock)
            {
                using (var context = new SqLiteDbContext(_configurationManager.Configuration.LocalStorageConnectionString))
                {
                    #region New file session log (create) with immediate edit should count just as one operation, so only update the size of the file and save

                    // A file update that arrives while a matching create has neither started nor
                    // ended only copies its size onto that create and returns, so create-plus-edit
                    // stays one row; the update is not stored and the cache is left alone.
                    if (sessionEvent.ActionType == ActionType.FileUpdate && !sessionEvent.IsFolder)
                    {
                        var sessionLogEvent = context.SessionEvents.OrderByDescending(s => s.CreationDate).FirstOrDefault(s =>
                            s.FileId == sessionEvent.FileId &&
                            (s.ActionType == ActionType.FileCreate) &&
                            s.StartTime == DateTime.MinValue &&
                            s.EndTime == DateTime.MinValue && !s.Cancelled);

                        if (sessionLogEvent != null)
                        {
                            sessionLogEvent.SizeInBytes = sessionEvent.SizeInBytes;

                            context.SaveChanges();

                            return;
                        }
                    }

                    #endregion

                    // Open events for this file and action type, newest first. The query is
                    // deferred, so Count and FirstOrDefault below each run it.
                    var sessionLogEvents = context.SessionEvents.Where(e =>
                        !e.IsDeleted &&
                        e.FileId == sessionEvent.FileId && e.ActionType == sessionEvent.ActionType &&
                        e.EndTime == DateTime.MinValue &&
                        !e.Cancelled).OrderByDescending(e => e.CreationDate);

                    if (start)
                    {
                        // No open event: the new one is inserted, and its start time also becomes
                        // its creation date for ordering and expiry.
                        if (sessionLogEvents.Count() == 0)
                        {
                            sessionEvent.CreationDate = sessionEvent.StartTime;

                            context.SessionEvents.Add(sessionEvent);

                            ClearCache();
                        }
                        else
                        {
                            // An open event exists, for example one queued as pending transfer, so
                            // it is restarted in place instead of adding a duplicate row.
                            var sessionLog = sessionLogEvents.FirstOrDefault();

                            sessionLog.IsPendingTransfer = false;
                            sessionLog.StartTime = sessionEvent.StartTime;
                            sessionLog.SizeInBytes = sessionEvent.SizeInBytes;

                            if (!string.IsNullOrEmpty(sessionEvent.FilePath))
                                sessionLog.FilePath = sessionEvent.FilePath;

                            UpdateCachedSessionLogEvent(sessionLog);
                        }
                    }
                    else
                    {
                        var sessionLog = sessionLogEvents.FirstOrDefault();

                        if (sessionLog != null)
                        {
                            // A cancelled or failed end leaves EndTime at MinValue. A failed event
                            // therefore still matches the incomplete filter, while a cancelled one
                            // does not because that filter also requires !Cancelled.
                            sessionLog.EndTime = (sessionEvent.Cancelled || !string.IsNullOrEmpty(sessionEvent.ErrorMessage)) ? DateTime.MinValue : sessionEvent.EndTime;
                            sessionLog.ErrorMessage = sessionEvent.ErrorMessage;
                            sessionLog.Message = sessionEvent.Message;
                            sessionLog.Cancelled = sessionEvent.Cancelled;
                            sessionLog.SizeInBytes = sessionEvent.SizeInBytes;
                            sessionLog.IsDeleted = sessionEvent.IsDeleted;

                            if (!string.IsNullOrEmpty(sessionEvent.FilePath))
                                sessionLog.FilePath = sessionEvent.FilePath;

                            UpdateCachedSessionLogEvent(sessionLog);
                        }
                        else
                        {
                            // An end with no open event is stored as given, keeping whatever
                            // CreationDate the caller set.
                            context.SessionEvents.Add(sessionEvent);

                            ClearCache();
                        }
                    }

                    // One SaveChanges persists both the insert and the edits to tracked rows made
                    // above.
                    context.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Callers hold _lock. Only an entry with the same Id is touched; a deleted row empties the
        /// whole cache instead, because the cached page would now be one entry short.
        /// </summary>
        private void UpdateCachedSessionLogEvent(SessionEvent sessionEvent)
        {
            var cachedEvent = _cache.FirstOrDefault(e => e.Id == sessionEvent.Id);
            if (cachedEvent != null)
            {
                if (sessionEvent.IsDeleted)
                    ClearCache();
                else
                {
                    cachedEvent.FilePath = sessionEvent.FilePath;
                    cachedEvent.CreationDate = sessionEvent.CreationDate;
                    cachedEvent.StartTime = sessionEvent.StartTime;
                    cachedEvent.EndTime = sessionEvent.EndTime;
                    cachedEvent.ErrorMessage = sessionEvent.ErrorMessage;
                    cachedEvent.Message = sessionEvent.Message;
                    cachedEvent.Cancelled = sessionEvent.Cancelled;
                    cachedEvent.SizeInBytes = sessionEvent.SizeInBytes;
                    cachedEvent.IsPendingTransfer = sessionEvent.IsPendingTransfer;
                }
            }
        }

        /// <summary>
        /// Unpaged and uncached. The purge runs before this method takes the lock;
        /// ClearExpiredSessionLogs takes it by itself.
        /// </summary>
        public List<SessionEvent> GetAllSessionEvents(IList<ActionType> actionTypes, bool onlyErrors, bool incomplete)
        {
            ClearExpiredSessionLogs();

            lock (_lock)
            {
                using (var context = new SqLiteDbContext(_configurationManager.Configuration.LocalStorageConnectionString))
                {
                    IQueryable<SessionEvent> sessionLogEvents = context.SessionEvents.Where(e => !e.IsDeleted).OrderByDescending(s => s.CreationDate);

                    // A null list means no action-type filter here and in the methods below.
                    if (actionTypes != null) sessionLogEvents = sessionLogEvents.Where(s => actionTypes.Contains(s.ActionType));

                    if (onlyErrors) sessionLogEvents = sessionLogEvents.Where(s => (!string.IsNullOrEmpty(s.ErrorMessage)));

                    if (incomplete) sessionLogEvents = sessionLogEvents.Where(s => s.EndTime == DateTime.MinValue && !s.Cancelled);

                    return sessionLogEvents.OrderByDescending(s => s.CreationDate).ToList();
                }
            }
        }

        public List<SessionEvent> GetCurrentSessionEvents(IList<ActionType> actionTypes, bool onlyErrors, bool incomplete, int pageNumber, int pageLength, bool noCache)
        {
            // Example: pageNumber 3 and pageLength 300 give skip 600; 600 + 300 exceeds 800, so
            // take is 200. A pageNumber below 1 is treated as the first page.
            var skip = pageNumber >= 1 ? (pageNumber - 1) * pageLength : 0;
            var take = (skip + pageLength > TopNumberOfEntries) ? TopNumberOfEntries - skip : pageLength;

            lock (_lock)
            {
                try
                {
                    // The parameters are stored before the query runs; a failed query clears the
                    // cache and marks it stale, so the next call asks again.
                    if (noCache || _cacheStale || _actionTypesParamValue != actionTypes || _onlyErrorsParamValue != onlyErrors || _incompleteParamValue != incomplete || _pageNumberParamValue != pageNumber || _pageLengthParamValue != pageLength)
                    {
                        _actionTypesParamValue = actionTypes;
                        _onlyErrorsParamValue = onlyErrors;
                        _incompleteParamValue = incomplete;
                        _pageNumberParamValue = pageNumber;
                        _pageLengthParamValue = pageLength;

                        using (var context = new SqLiteDbContext(_configurationManager.Configuration.LocalStorageConnectionString))
                        {
                            // The cutoff is computed once and captured, so the query uses a fixed
                            // instant.
                            DateTime minimumDate = GetSessionStartingDate();

                            IQueryable<SessionEvent> sessionLogEvents = context.SessionEvents.Where(
                                s => !s.IsDeleted && (s.IsPendingTransfer || s.StartTime >= minimumDate || s.CreationDate >= minimumDate));

                            if (actionTypes != null) sessionLogEvents = sessionLogEvents.Where(s => actionTypes.Contains(s.ActionType));

                            if (onlyErrors) sessionLogEvents = sessionLogEvents.Where(s => !string.IsNullOrEmpty(s.ErrorMessage));

                            if (incomplete) sessionLogEvents = sessionLogEvents.Where(s => s.EndTime == DateTime.MinValue && !s.Cancelled);

                            // The cache receives just this page, not the whole filtered set.
                            _cache = sessionLogEvents.OrderByDescending(s => s.CreationDate)
                                .Skip(skip).Take(take)
                                .ToList();
                            _cacheStale = false;
                        }
                    }
                }
                catch (Exception)
                {
                    ClearCache();
                }

                // After a failed query the cache is empty, so the caller gets an empty list.
                var result = _cache.Take(take).ToList();
                return result;
            }
        }

        /// <summary>
        /// Uses the same filter as GetCurrentSessionEvents but takes no lock and reads no cache;
        /// any exception yields 0 pages.
        /// </summary>
        public int GetMaxNumberOfPages(IList<ActionType> actionTypes, bool onlyErrors, bool isIncomplete, int pageLength)
        {
            try
            {
                using (var context = new SqLiteDbContext(_configurationManager.Configuration.LocalStorageConnectionString))
                {
                    var minimumDate = GetSessionStartingDate();
                    IQueryable<SessionEvent> logEvents = context.SessionEvents.Where(s => !s.IsDeleted && (s.IsPendingTransfer || s.StartTime >= minimumDate || s.CreationDate >= minimumDate));

                    if (actionTypes != null) logEvents = logEvents.Where(s => actionTypes.Contains(s.ActionType));
                    if (onlyErrors) logEvents = logEvents.Where(s => !string.IsNullOrEmpty(s.ErrorMessage));
                    if (isIncomplete) logEvents = logEvents.Where(s => s.EndTime == DateTime.MinValue && !s.Cancelled);

                    var count = logEvents.Count();
                    var numToBeShown = Math.Min(TopNumberOfEntries, count);

                    // Ceiling division over the capped count. Example: 950 matches and pageLength
                    // 300 give 800 to show, a quotient of 2 and a remainder of 200, so 3 pages. A
                    // pageLength of 0 throws, and the catch returns 0.
                    var remainder = numToBeShown % pageLength;
                    var quotient = numToBeShown / pageLength;
                    var maxNumberOfPages = remainder == 0 ? quotient : quotient + 1;

                    return maxNumberOfPages;
                }
            }
            catch
            {
                return 0;
            }
        }

        private DateTime GetSessionStartingDate()
        {
            // Uses local time, matching the cutoff in ClearExpiredSessionLogs.
            return DateTime.Now - new TimeSpan(SessionDurationInHours, 0, 0);
        }
        
        /// <summary>
        /// Empties the cache first, then deletes every row. Failures are swallowed, so a caller
        /// cannot tell whether the rows are gone.
        /// </summary>
        public void Clear()
        {
            try
            {
                lock (_lock)
                {
                    ClearCache();

                    using (var context = new SqLiteDbContext(_configurationManager.Configuration.LocalStorageConnectionString))
                    {
                        context.SessionEvents.RemoveRange(context.SessionEvents);
                        context.SaveChanges();
                    }
                }
            }
            catch
            {
            }
        }

        public void ClearExpiredSessionLogs()
        {
            try
            {
                lock (_lock)
                {
                    // Example: called on day 20 at noon, rows created before day 6 at noon are
                    // removed, unless they are pending transfer.
                    var oldestDate = DateTime.Now - new TimeSpan(DaysToKeepLogs, 0, 0, 0);

                    using (var context = new SqLiteDbContext(_configurationManager.Configuration.LocalStorageConnectionString))
                    {
                        context.SessionEvents.RemoveRange(context.SessionEvents.Where(e => e.CreationDate < oldestDate && !e.IsPendingTransfer));
                        context.SaveChanges();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every caller already holds _lock. Marking the cache stale keeps an empty cache from
        /// being served for unchanged arguments.
        /// </summary>
        private void ClearCache()
        {
            _cache.Clear();
            _cacheStale = true;
        }
    }
}
