using System;
using System.Collections.Generic;
using Agent.Core.Logging;

namespace Agent.Core.Exceptions
{
    /// <summary>
    /// Changes the log entry written for an exception.
    /// </summary>
    public interface ILogEntryModifier
    {
        void Modify(LogEntry entry, Exception e);
    }

    /// <summary>
    /// Logs exceptions of type TException as warnings.
    /// </summary>
    public class ExceptionAsWarningLogModifier<TException> : ILogEntryModifier where TException : Exception
    {
        public void Modify(LogEntry entry, Exception e)
        {
            if (e is TException)
                entry.Level = MessageLevel.Warning;
        }
    }

    /// <summary>
    /// Handles an exception by logging it, after the LogEntryModifiers have had their say.
    /// </summary>
    public class LoggingStrategy : IExceptionStrategy
    {
        private readonly Action<LogEntry> _log;

        public static ICollection<ILogEntryModifier> LogEntryModifiers { get; } = new List<ILogEntryModifier>();

        public LoggingStrategy(Action<LogEntry> log)
        {
            _log = log;
        }

        public Exception ProcessException(Exception e)
        {
            var entry = new LogEntry(MessageLevel.Exception, e.Source ?? e.GetType().FullName, e.ToString());
            foreach (var modifier in LogEntryModifiers)
                modifier.Modify(entry, e);
            _log(entry);
            return null;
        }
    }
}
