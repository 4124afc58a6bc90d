/*
 * Keeps log entries in a SQLite file named agent_<ID>.log in the agent's data directory, through
 * the connection and command handling of SqliteRepository. Call Initialize before AddLogEntry,
 * because the insert needs the LogEntry table, whose CREATE statement Initialize passes to
 * VerifyTable after InitializeBase.
 */
using Agent.Core.Application;
using Agent.Sqlite;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace Agent.Core.Logging.Sqlite
{
    /// <summary>
    /// Stores log entries in the table LogEntry of agent_&lt;ID&gt;.log; Time holds DateTime ticks.
    /// </summary>
    public class SqliteLogRepository : SqliteRepository
    {
        public SqliteLogRepository(IAgentIdentity agentIdentity, ILogWriter applicationLog)
            : base(Path.Combine(agentIdentity.PathToAgentDataDirectory, "agent_" + agentIdentity.ID + ".log"), applicationLog)
        {
        }

        protected override string ClassName
        {
            get { return "Core.Logging.Sqlite.SqliteLogRepository"; }
        }

        public void Initialize()
        {
            InitializeBase();
            // LogEntryId is INTEGER PRIMARY KEY, which SQLite treats as the rowid, so the insert
            // leaves it out and SQLite numbers the rows.
            VerifyTable("LogEntry",
                "CREATE TABLE LogEntry (" +
                "LogEntryId INTEGER PRIMARY KEY NOT NULL, " +
                "Time INTEGER NOT NULL, " +
                "Level TEXT NOT NULL, " +
                "Source TEXT NULL, " +
                "Message TEXT NULL)");
        }

        public void AddLogEntry(LogEntry entry)
        {
            var dbCommand = new SQLiteCommand(
                "INSERT INTO LogEntry (Time, Level, Source, Message) VALUES (@Time, @Level, @Source, @Message);");
            // Ticks keep the time to 100 ns but drop its DateTimeKind.
            dbCommand.Parameters.Add("@Time", DbType.Int64).Value = entry.Time.Ticks;
            // A level with several names, such as Error and error, is stored under whichever
            // single name ToString returns for that value.
            dbCommand.Parameters.Add("@Level", DbType.String).Value = entry.Level.ToString();
            dbCommand.Parameters.Add("@Source", DbType.String).Value = entry.Source;
            dbCommand.Parameters.Add("@Message", DbType.String).Value = entry.Message;
            ExecuteNonQuery(dbCommand);
        }
    }
}
