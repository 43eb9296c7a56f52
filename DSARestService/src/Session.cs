using System;
using System.Security.Cryptography;

namespace DSARestService
{
    /// <summary>
    /// A class that represents a session state.
    /// </summary>
    internal class Session
    {
        /// <summary>
        /// Unique session ID.
        /// </summary>
        public ulong Id { get; set; }

        /// <summary>
        /// Last access timestamp.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Data class that contains the session state.
        /// </summary>
        public SessionData SessionData { get; set; }

        public Session()
        {
            Id = GenerateSessionId();
            // Stored in UTC because PurgeSessions subtracts it from DateTime.UtcNow; a local time
            // would shift the four-hour timeout by the zone offset.
            Timestamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Generate a cryptographically random eight-byte unsigned integer.
        /// </summary>
        /// <returns>An eight-byte unsigned integer uniquely representing the session ID.</returns>
        private static ulong GenerateSessionId()
        {
            var csp = new RNGCryptoServiceProvider();
            var byteArray = new byte[8];
            csp.GetBytes(byteArray);
            // All eight random bytes become the ID, so any ulong value is possible.
            return BitConverter.ToUInt64(byteArray, 0);
        }
    }
}
