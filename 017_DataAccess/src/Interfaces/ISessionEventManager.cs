/*
 * Declares a session event log contract: push an event with a start flag, page and count events by
 * action type, error and incomplete filters, start, stop, save filtered logs to a file, and clear
 * them.
 */
using System.Collections.Generic;
using DataAccess.Models;

namespace DataAccess.Interfaces
{
    public interface ISessionEventManager
    {
        void PushSessionEvent(SessionEvent sessionEvent, bool start);
        List<SessionEvent> GetSessionEvents(IList<ActionType> actionTypes, bool onlyErrors, bool isIncomplete, int pageNumber, int pageLength, bool noCache);
        int GetPageCount(IList<ActionType> actionTypes, bool onlyErrors, bool isIncomplete, int pageLength);
        void Start();
        void Stop();
        void SaveSessionLogs(string fileName, IList<ActionType> actionTypes, bool onlyErrors, bool isIncomplete);
        void ClearSessionEvents();
    }
}
