/*
 * Lets a SqliteLogRepository serve as an ILogWriter: each entry goes straight to AddLogEntry on
 * the caller's thread, with no buffering or lock of its own.
 */
namespace Agent.Core.Logging.Sqlite
{
    /// <summary>
    /// Writes each entry to a SqliteLogRepository.
    /// </summary>
    public class SqliteLogWriter : ILogWriter
    {
        private readonly SqliteLogRepository _repository;

        public SqliteLogWriter(SqliteLogRepository repository)
        {
            _repository = repository;
        }

        public void AddEntry(LogEntry entry)
        {
            _repository.AddLogEntry(entry);
        }
    }
}
