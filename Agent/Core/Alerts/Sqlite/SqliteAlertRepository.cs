/*
 * Stores sensor alerts and their faults in a SQLite file, by default in the agent's data
 * directory. Initialize hands each table's CREATE statement to VerifyTable. Every query method
 * builds a parameterized command with BuildCommand and passes it to the base class's ExecuteQuery
 * or ExecuteNonQuery. Rows come back by deserializing the Serialized JSON column into
 * SensorHostAlertInfo or SensorHostFaultInfo. Both upserts send one command holding an UPDATE and
 * an INSERT that runs only if the UPDATE changed no row. Alerts and faults are deleted separately,
 * so faults can outlive their alert.
 */
using Agent.Core.Application;
using Agent.Core.Logging;
using Agent.Sqlite;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace Agent.Core.Alerts.Sqlite
{
    /// <summary>
    /// Alerts in the table AlertInfo and their faults in FaultInfo, each stored as JSON beside its
    /// keys. A fault is keyed by its alert and its Timestamp (DateTime ticks), so upserting the
    /// same reading's fault again replaces it.
    /// </summary>
    public class SqliteAlertRepository : SqliteRepository, ISensorHostAlertInfoRepository, ISensorHostFaultRepository
    {
        /// <summary>
        /// A given dbFileName is used as it stands; only a null one falls back to the name built
        /// from the identity.
        /// </summary>
        public SqliteAlertRepository(IAgentIdentity agentIdentity, ILogWriter applicationLog, string dbFileName = null)
            : base(dbFileName ?? GetDbFileName(agentIdentity), applicationLog)
        {
        }

        private static string GetDbFileName(IAgentIdentity agentIdentity)
        {
            // For an agent with ID "abc" and data directory D, this yields D\agent_abc.alerts.
            return Path.Combine(agentIdentity.PathToAgentDataDirectory, "agent_" + agentIdentity.ID + ".alerts");
        }

        protected override string ClassName
        {
            get { return "Core.Alerts.Sqlite.SqliteAlertRepository"; }
        }

        public void Initialize()
        {
            InitializeBase();
            // Guid columns are TEXT holding Guid.ToString() output, which is the form BuildCommand
            // and the upserts bind, so WHERE comparisons on them match.
            VerifyTable("AlertInfo",
                "CREATE TABLE AlertInfo (" +
                "AlertInfoId TEXT PRIMARY KEY NOT NULL, " +
                "SensorInfoId TEXT NOT NULL, " +
                "Serialized TEXT NOT NULL)");
            // Bookmark is the only nullable column.
            VerifyTable("FaultInfo",
                "CREATE TABLE FaultInfo (" +
                "AlertInfoId TEXT NOT NULL, " +
                "Timestamp INTEGER NOT NULL, " +
                "Bookmark TEXT NULL, " +
                "Serialized TEXT NOT NULL, " +
                "PRIMARY KEY (AlertInfoId, Timestamp))");
        }

        /// <summary>
        /// Binds the id in Guid.ToString()'s default hyphenated form. Callers add any further
        /// parameters to the returned command before running it.
        /// </summary>
        private static SQLiteCommand BuildCommand(string sql, string name, Guid id)
        {
            var dbCommand = new SQLiteCommand(sql);
            dbCommand.Parameters.Add(name, DbType.String).Value = id.ToString();
            return dbCommand;
        }

        /// <summary>
        /// Only the JSON column is read, so callers see the ids stored inside the JSON, not the key
        /// columns.
        /// </summary>
        private static ISensorHostAlertInfo AlertInfoRowHandler(SQLiteDataReader dataReader)
        {
            return JsonConvert.DeserializeObject<SensorHostAlertInfo>(dataReader["Serialized"].ToString());
        }

        private static ISensorHostFaultInfo FaultInfoRowHandler(SQLiteDataReader dataReader)
        {
            return JsonConvert.DeserializeObject<SensorHostFaultInfo>(dataReader["Serialized"].ToString());
        }

        public ISensorHostAlertInfo[] GetAllAlertInfos()
        {
            // There is no ORDER BY, so the rows come back in whatever order SQLite returns them.
            return ExecuteQuery(new SQLiteCommand("SELECT Serialized FROM AlertInfo;"), AlertInfoRowHandler).ToArray();
        }

        public ISensorHostAlertInfo[] GetAlertInfos(Guid sensorId)
        {
            var dbCommand = BuildCommand("SELECT Serialized FROM AlertInfo WHERE SensorInfoId = @SensorInfoId;", "@SensorInfoId", sensorId);
            return ExecuteQuery(dbCommand, AlertInfoRowHandler).ToArray();
        }

        /// <summary>
        /// Returns null for an unknown alert.
        /// </summary>
        public ISensorHostAlertInfo GetAlertInfo(Guid alertId)
        {
            var dbCommand = BuildCommand("SELECT Serialized FROM AlertInfo WHERE AlertInfoId = @AlertInfoId;", "@AlertInfoId", alertId);
            var alertInfos = ExecuteQuery(dbCommand, AlertInfoRowHandler);
            // AlertInfoId is the primary key, so there is at most one row.
            return alertInfos.Count > 0 ? alertInfos[0] : null;
        }

        /// <summary>
        /// The alert's faults stay; DeleteFaultInfos removes them.
        /// </summary>
        public void DeleteAlertInfo(Guid alertInfoId)
        {
            // Deleting an unknown id changes no row and raises no error.
            ExecuteNonQuery(BuildCommand("DELETE FROM AlertInfo WHERE AlertInfoId = @AlertInfoId;", "@AlertInfoId", alertInfoId));
        }

        public void DeleteAlertInfo(ISensorHostAlertInfo alertInfo)
        {
            DeleteAlertInfo(alertInfo.AlertInfoId);
        }

        public void UpsertAlertInfo(ISensorHostAlertInfo alertInfo)
        {
            if (alertInfo == null)
            {
                throw new ArgumentNullException("alertInfo");
            }

            // SQLite's changes() counts the rows changed by the most recent statement. The INSERT
            // therefore adds a row only when the UPDATE matched none. Both statements share the
            // same parameters.
            var dbCommand = BuildCommand(
                "UPDATE AlertInfo SET SensorInfoId = @SensorInfoId, Serialized = @Serialized WHERE AlertInfoId = @AlertInfoId;" +
                " INSERT INTO AlertInfo (AlertInfoId, SensorInfoId, Serialized) SELECT @AlertInfoId, @SensorInfoId, @Serialized WHERE changes() == 0;",
                "@AlertInfoId", alertInfo.AlertInfoId);
            dbCommand.Parameters.Add("@SensorInfoId", DbType.String).Value = alertInfo.SensorInfoId.ToString();
            // The whole alert goes into the JSON; SensorInfoId is also kept in its own column so
            // GetAlertInfos and DeleteAlertsForSensor can filter on it.
            dbCommand.Parameters.Add("@Serialized", DbType.String).Value = JsonConvert.SerializeObject(alertInfo);
            ExecuteNonQuery(dbCommand);
        }

        public void DeleteAlertsForSensor(Guid sensorId)
        {
            ExecuteNonQuery(BuildCommand("DELETE FROM AlertInfo WHERE SensorInfoId = @SensorInfoId;", "@SensorInfoId", sensorId));
        }

        /// <summary>
        /// The timestamp comes from the caller, not from faultInfo. GetFaultInfos compares it with
        /// DateTime.Ticks, so values in other units fall outside its ranges.
        /// </summary>
        public void UpsertFaultInfo(ISensorHostFaultInfo faultInfo, Int64 timestamp, string bookmark, Guid alertInfo)
        {
            if (faultInfo == null)
            {
                throw new ArgumentNullException("faultInfo");
            }

            var dbCommand = BuildCommand(
                "UPDATE FaultInfo SET Bookmark = @Bookmark, Serialized = @Serialized WHERE AlertInfoId = @AlertInfoId AND Timestamp = @Timestamp;" +
                " INSERT INTO FaultInfo (AlertInfoId, Timestamp, Bookmark, Serialized) SELECT @AlertInfoId, @Timestamp, @Bookmark, @Serialized WHERE changes() == 0;",
                "@AlertInfoId", alertInfo);
            dbCommand.Parameters.Add("@Timestamp", DbType.Int64).Value = timestamp;
            dbCommand.Parameters.Add("@Bookmark", DbType.String).Value = bookmark;
            dbCommand.Parameters.Add("@Serialized", DbType.String).Value = JsonConvert.SerializeObject(faultInfo);
            ExecuteNonQuery(dbCommand);
        }

        /// <summary>
        /// COUNT(*) always yields exactly one row, so [0] always finds a value. An alert with no
        /// faults gives 0.
        /// </summary>
        public UInt64 GetCountFaults(ISensorHostAlertInfo alertInfo)
        {
            var dbCommand = BuildCommand("SELECT COUNT(*) FROM FaultInfo WHERE AlertInfoId = @AlertInfoId;", "@AlertInfoId", alertInfo.AlertInfoId);
            return ExecuteQuery(dbCommand, dataReader => Convert.ToUInt64(dataReader[0]))[0];
        }

        public void DeleteFaultInfos(ISensorHostAlertInfo alertInfo)
        {
            DeleteFaultInfos(alertInfo.AlertInfoId);
        }

        public void DeleteFaultInfos(Guid alertId)
        {
            // This runs whether or not the alert row still exists.
            ExecuteNonQuery(BuildCommand("DELETE FROM FaultInfo WHERE AlertInfoId = @AlertInfoId;", "@AlertInfoId", alertId));
        }

        /// <summary>
        /// The alert's faults from start to end (both inclusive), oldest first, when the alert
        /// belongs to the sensor.
        /// </summary>
        public ISensorHostFaultInfo[] GetFaultInfos(Guid alertId, Guid sensorId, DateTime start, DateTime end)
        {
            // Because of the JOIN, faults whose alert row was deleted, or whose alert belongs to
            // another sensor, are not returned; the result is then empty rather than an error.
            // With start equal to end, only faults at exactly that tick match.
            var dbCommand = BuildCommand(
                "SELECT F.Serialized FROM FaultInfo F JOIN AlertInfo A ON A.AlertInfoId = F.AlertInfoId" +
                " WHERE F.AlertInfoId = @AlertInfoId AND A.SensorInfoId = @SensorInfoId" +
                " AND F.Timestamp >= @Start AND F.Timestamp <= @End ORDER BY F.Timestamp;",
                "@AlertInfoId", alertId);
            dbCommand.Parameters.Add("@SensorInfoId", DbType.String).Value = sensorId.ToString();
            // Ticks are taken as they stand, whatever the DateTimeKind of start and end.
            dbCommand.Parameters.Add("@Start", DbType.Int64).Value = start.Ticks;
            dbCommand.Parameters.Add("@End", DbType.Int64).Value = end.Ticks;
            return ExecuteQuery(dbCommand, FaultInfoRowHandler).ToArray();
        }

        public ISensorHostFaultInfo[] GetAllFaultInfos(Guid alertId)
        {
            // With no JOIN, this also returns faults whose alert row has been deleted.
            var dbCommand = BuildCommand("SELECT Serialized FROM FaultInfo WHERE AlertInfoId = @AlertInfoId ORDER BY Timestamp;", "@AlertInfoId", alertId);
            return ExecuteQuery(dbCommand, FaultInfoRowHandler).ToArray();
        }
    }
}
