using System;
using System.Collections.Generic;

namespace DSARestService
{
    /// <summary>
    /// This class represents a key-value store of all the cached sessions.
    /// </summary>
    public static class SessionsContainer
    {
        private static readonly TimeSpan _sessionTimeout = new TimeSpan(hours: 4, minutes: 0, seconds: 0);

        /// <summary>
        /// Container of sessions with their respective keys.
        /// </summary>
        internal static Dictionary<ulong, Session> Sessions { get; } = new Dictionary<ulong, Session>();

        /// <summary>
        /// Loop through existing sessions and remove sessions that are older than the session timeout time limit.
        /// </summary>
        public static void PurgeSessions()
        {
            // Iterates over a copy because removing from a Dictionary while enumerating it throws
            // InvalidOperationException.
            foreach (var session in new List<KeyValuePair<ulong, Session>>(Sessions))
            {
                // Strictly greater: a session idle exactly four hours is kept; Timestamp must be
                // UTC for this difference to be right.
                if (DateTime.UtcNow - session.Value.Timestamp > _sessionTimeout)
                {
                    Sessions.Remove(session.Key);
                    DSAUtility.LoggingController.TraceInformation($"{nameof(SessionsContainer)}.{nameof(PurgeSessions)}: Removed {session.Key} from cache.");
                }
            }
        }
    }
}
