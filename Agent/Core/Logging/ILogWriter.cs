using System.Collections.Generic;

namespace Agent.Core.Logging
{
    /// <summary>
    /// Receives log entries: a file, a database table, memory, or the application log that
    /// hands each entry on to its writers.
    /// </summary>
    public interface ILogWriter
    {
        void AddEntry(LogEntry entry);
    }

    /// <summary>
    /// The application's log: every entry added is handed on to each of its writers.
    /// </summary>
    public interface IApplicationLog : ILogWriter
    {
        ICollection<ILogWriter> LogWriters { get; }
    }
}
