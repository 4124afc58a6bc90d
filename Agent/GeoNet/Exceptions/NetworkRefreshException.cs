using System;
using Agent.Core.Logging;

namespace Agent.GeoNet.Exceptions
{
    /// <summary>
    /// Raised when a network's list of hosts no longer matches what it reports, so the network has
    /// to be discovered again.
    /// </summary>
    public class NetworkRefreshException : Exception
    {
        public NetworkRefreshException(string message, string source)
            : base(message)
        {
            Source = source;
        }

        /// <summary>
        /// Also writes the message to the log as a warning.
        /// </summary>
        public NetworkRefreshException(string message, string source, ILogWriter logWriter)
            : this(message, source)
        {
            logWriter?.AddEntry(new LogEntry(MessageLevel.Warning, source, message));
        }
    }
}
