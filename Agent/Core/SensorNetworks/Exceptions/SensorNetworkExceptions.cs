/*
 * Declares exception types that carry only a message, so sensor network code can report failed
 * communication, poll timeouts, unhandled messages and SQLite connection trouble by type, and
 * handlers can tell them apart.
 */
using System;

namespace Agent.Core.SensorNetworks.Exceptions
{
    // The kinds of failure the start-up's exception handling logs as warnings or holds back in floods.

    public class CommunicationsFailedException : Exception
    {
        public CommunicationsFailedException(string message) : base(message) { }
    }

    public class CommunicationErrorException : Exception
    {
        public CommunicationErrorException(string message) : base(message) { }
    }

    public class SensorPollTimeoutException : Exception
    {
        public SensorPollTimeoutException(string message) : base(message) { }
    }

    public class UnhandledMessageException : Exception
    {
        public UnhandledMessageException(string message) : base(message) { }
    }

    /// <summary>
    /// This derives from Exception, not from the SQLite library's SQLiteException, so a catch
    /// clause for SQLiteException does not catch it.
    /// </summary>
    public class SQLiteConnectionException : Exception
    {
        public SQLiteConnectionException(string message) : base(message) { }
    }
}
