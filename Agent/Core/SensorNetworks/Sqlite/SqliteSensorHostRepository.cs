/*
 * Stores sensor hosts, their serialized readings and per-channel observations in one SQLite file,
 * with three tables: SensorHostInfo, SensorHostReading and Observation. Initialize must run first:
 * it creates missing tables, indexes and columns, and drops hosts whose DeviceType is an empty
 * string; the public methods call CheckInitialized. Host rows and readings keep their objects as
 * Newtonsoft JSON in a Serialized column. A few fields sit beside that JSON as columns so queries
 * can filter on them. Host rows go back through the injected factory, keyed by the stored
 * HostType. Writes open a connection, prepare one parameterized command, reuse it for every item
 * inside a single transaction and commit once at the end.
 */
using Agent.Core.Application;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using Agent.GeoNet;
using Agent.Sqlite;
using GarveVio.Api;
using GarveVio.Api.Converters;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Proxy.StorageClasses;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Agent.Core.SensorNetworks.Sqlite
{
    /// <summary>
    /// One class backs the host-info, reading and observation interfaces, so all three share one
    /// database file and one connection factory from SqliteRepository.
    /// </summary>
    public class SqliteSensorHostRepository : SqliteRepository, ISensorHostInfoRepository, ISensorHostReadingRepository, ISensorHostReadingRecorder
        , IObservationRepository, global::GarveVio.Api.IObservationRecorder
    {
        /// <summary>
        /// Builds a host-info object from the stored HostType text and the row's Serialized JSON.
        /// This lets each row come back as the concrete type that fits its HostType, not a single
        /// fixed class.
        /// </summary>
        private readonly Func<string, string, ISensorHostInfo> sensorHostInfoFactory;
        /// <summary>
        /// UPDATE half of the host-info write, shared by BuildUpsertHostInfoCommand and
        /// BuildUpdateHostInfoCommand. Every column except HostId is overwritten, including with
        /// nulls.
        /// </summary>
        private string _updateHostInfoSql =
             "UPDATE SensorHostInfo SET "
            + "ProjectId = @ProjectId, "
            + "LastSuccessfullPollTime = @LastSuccessfullPollTime,"
            + "Name =         @Name,"
            + "SerialNumber = @SerialNumber,"
            + "HostType =     @HostType,"
            + "HostSubType =  @HostSubType,"
            + "Serialized =   @Serialized "
            + "WHERE HostId = @HostId;";
        /// <summary>
        /// Soft delete: the row stays but both type columns become 'Deleted'.
        /// GetAllButDeletedHostInfos then filters it out by HostType.
        /// </summary>
        private string _markDeleteHostInfoSql =
            "UPDATE SensorHostInfo SET "
            + "HostType = 'Deleted', "
            + "HostSubType = 'Deleted' "
            + "WHERE HostId = @HostId;";
        /// <summary>
        /// Hard delete of the host row. The SensorHostReading foreign key declares ON DELETE
        /// CASCADE, so the host's readings go too when SQLite enforces foreign keys on the
        /// connection.
        /// </summary>
        private string _deleteHostInfoSql = "DELETE FROM SensorHostInfo WHERE HostId = @HostId;";
        private const string Deleted = "Deleted";

        /// <summary>
        /// When dbFileName is null, the path comes from the agent identity. When dbFileName is
        /// given, `??` never evaluates GetDbFileName, so agentIdentity may be null in that case.
        /// </summary>
        public SqliteSensorHostRepository(
            IAgentIdentity agentIdentity
            , ILogWriter applicationLog
            , Func<string, string, ISensorHostInfo> sensorHostFactory
            , string dbFileName = null)
            : base(dbFileName ?? GetDbFileName(agentIdentity), applicationLog)
        {
            this.sensorHostInfoFactory = sensorHostFactory;
        }

        /// <summary>
        /// Creates a database in a fresh temp file and initializes it, returning the path so the
        /// caller can pass it to RemoveTestDb. The identity is null, which works only because
        /// dbPath is non-null and skips GetDbFileName.
        /// </summary>
        public static SqliteSensorHostRepository CreateTestRepository(
            out string dbPath, Func<string, string, ISensorHostInfo> sensorHostInfoFactory)
        {
            // Path.GetTempFileName creates an empty file. Initialize then builds the tables inside
            // it.
            dbPath = Path.GetTempFileName();
            var repo = new SqliteSensorHostRepository(null, new InMemoryLogWriter(100), sensorHostInfoFactory, dbPath);
            repo.Initialize();
            return repo;
        }

        /// <summary>
        /// Deletes the test database file. A null path or a file already gone is a no-op.
        /// </summary>
        public static void RemoveTestDb(string dbPath)
        {
            if (dbPath != null)
            {
                if (File.Exists(dbPath))
                {
                    File.Delete(dbPath);
                }
            }
        }

        /// <summary>
        /// The file sits in the agent's data directory, named from the agent ID. For example, ID 42
        /// gives "agent_42.sensors" in that directory.
        /// </summary>
        private static string GetDbFileName(IAgentIdentity agentIdentity)
        {
            return Path.Combine(agentIdentity.PathToAgentDataDirectory, "agent_" + agentIdentity.ID + ".sensors");
        }

        /// <summary>
        /// Used as the source name on every log entry this class writes.
        /// </summary>
        protected override string ClassName
        {
            get { return "Core.SensorNetworks.Sqlite.SqliteSensorHostRepository"; }
        }

        /// <summary>
        /// Order matters: the base setup runs before any table check. The host table is verified
        /// before the reading table, whose HostId column references SensorHostInfo(HostId).
        /// </summary>
        public void Initialize()
        {
            InitializeBase();
            VerifySensorHostTable();
            VerifySensorHostReadingTable();
            VerifyObservationTable();
        }

        /// <summary>
        /// Creates SensorHostInfo if absent, then adds ProjectId to tables that don't have it yet.
        /// It ends by hard-deleting every stored host whose DeviceType is an empty string.
        /// ProjectId is added by ALTER TABLE rather than in the CREATE text, so a brand-new table
        /// also gets it through the same VerifyColumn path.
        /// </summary>
        private void VerifySensorHostTable()
        {
            var createSql = string.Format(
                "CREATE TABLE {0} " +
                "(HostId TEXT PRIMARY KEY NOT NULL, " +
                "LastSuccessfullPollTime INTEGER NULL," +
                "Name TEXT NULL," +
                "SerialNumber TEXT NULL," +
                "HostType TEXT NULL," +
                "HostSubType TEXT NULL," +
                "Serialized TEXT NOT NULL)",
                "SensorHostInfo");
            VerifyTable("SensorHostInfo", createSql);

            var colCreateSql = @"ALTER TABLE SensorHostInfo ADD COLUMN ProjectId TEXT NULL";
            VerifyColumn("SensorHostInfo", "ProjectId", colCreateSql);
            // Reads all rows, including soft-deleted ones, and materializes them with ToList
            // before deleting. The deletes therefore run after the query's reader is finished.
            var hostsWithEmptyDeviceType = ReallyGetALLHostInfos()
                .Where(x => x.DeviceType == String.Empty)
                .ToList();
            foreach (var sensorHost in hostsWithEmptyDeviceType)
            {
                DeleteHostInfo(sensorHost.HostId);
            }
        }

        /// <summary>
        /// Builds the WHERE clause from which arguments are null. ("A","B",P) gives HostType=A AND
        /// HostSubType=B AND ProjectId=P. ("A",null,null) gives HostType=A AND HostSubType IS NULL
        /// AND ProjectId IS NULL. ("A","B",null) adds no ProjectId test at all. (null,null,P) gives
        /// HostSubType IS NULL AND ProjectId=P.
        /// </summary>
        private SQLiteCommand BuildGetHostInfosCommand(string hostType, string hostSubType, Guid? projectId)
        {
            var dbCommand = new SQLiteCommand(
                "SELECT HostType, Serialized FROM SensorHostInfo WHERE"
                + (hostType != null ? " HostType = @HostType AND" : "")
                + (hostSubType != null ? " HostSubType = @HostSubType " : " HostSubType is NULL ")
                + (projectId != null ? " AND ProjectId = @ProjectId " : hostSubType != null ? "" : " AND ProjectId is NULL ")
            );
            // Both parameters are always added, even when the SQL text doesn't name them. Only
            // @ProjectId is conditional.
            dbCommand.Parameters.Add("@HostType", DbType.String).Value = hostType;
            dbCommand.Parameters.Add("@HostSubType", DbType.String).Value = hostSubType;
            if (projectId != null)
            {
                dbCommand.Parameters.Add("@ProjectId", DbType.String).Value = projectId;
            }

            return dbCommand;
        }

        private SQLiteCommand BuildGetAllHostInfosCommand()
        {
            return new SQLiteCommand("SELECT HostType, Serialized FROM SensorHostInfo WHERE HostType <> 'Deleted';");
        }
        /// <summary>
        /// Maps one row to a host object through the factory. The stored HostType picks the
        /// concrete type, and the JSON fills it in.
        /// </summary>
        private ISensorHostInfo GetHostInfoRowHandler(SQLiteDataReader dataReader)
        {
            var hostType = dataReader["HostType"].ToString();
            // NOTE: HostSubType not part of select
            var serialized = dataReader["Serialized"].ToString();

            return sensorHostInfoFactory(hostType, serialized);
        }

        /// <summary>
        /// Returns the child's HostId and SerialNumber. Guid.Parse throws if a row's HostId text
        /// isn't a GUID.
        /// </summary>
        private Tuple<Guid, string> GetAllChildrenGuidsRowHandler(SQLiteDataReader dataReader)
        {
            var hostId = Guid.Parse(dataReader["HostId"].ToString());
            var serialNumber = dataReader["SerialNumber"].ToString();

            return new Tuple<Guid, string>(hostId, serialNumber);
        }

        /// <summary>
        /// Runs the filter that BuildGetHostInfosCommand assembles, so null arguments change which
        /// rows match rather than widening the search.
        /// </summary>
        public ISensorHostInfo[] GetHostInfos(string hostType, string hostSubType, Guid? projectId = null)
        {
            var dbCommand = BuildGetHostInfosCommand(hostType, hostSubType, projectId);
            return ExecuteQuery(dbCommand, GetHostInfoRowHandler).ToArray();
        }

        /// <summary>
        /// Matches HostType only, whatever the subtype, project or soft-delete state. A null
        /// hostType matches nothing, because HostType = NULL is never true in SQL.
        /// </summary>
        public ISensorHostInfo[] GetHostInfos(string hostType)
        {
            var dbCommand = new SQLiteCommand(
                "SELECT HostType, Serialized FROM SensorHostInfo WHERE HostType = @HostType "
            );
            dbCommand.Parameters.Add("@HostType", DbType.String).Value = hostType;
            return ExecuteQuery(dbCommand, GetHostInfoRowHandler).ToArray();
        }

        public List<Tuple<Guid, string>> GetAllChildGuidsFromNetworksOrHosts(List<Guid> parentGuids)
        {
            //serchs for all children
            var dbCommand = new SQLiteCommand(
                "SELECT HostId, SerialNumber FROM SensorHostInfo "
                + "WHERE Serialized LIKE " + string.Join(
                    " OR Serialized LIKE ",
                    Enumerable.Range(0, parentGuids.Count).Select(o => "@para" + o.ToString())
                )
            );

            //Adding parameters to the dbCommand
            for (int i = 0; i < parentGuids.Count; i++)
                dbCommand.Parameters.Add("@para" + i.ToString(), DbType.String).Value = "%" + parentGuids[i].ToString() + "%";

            // The row handler parses each HostId with Guid.Parse, so every matched row needs a
            // GUID-shaped HostId.
            return ExecuteQuery(dbCommand, GetAllChildrenGuidsRowHandler).ToList();
        }

        /// <summary>
        /// Looks up one host by primary key and returns it, or null when no row matches. It opens
        /// its own connection instead of using ExecuteQuery.
        /// </summary>
        public ISensorHostInfo GetHostInfo(Guid hostId)
        {
            CheckInitialized();
            var hostInfos = new List<ISensorHostInfo>();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildGetHostInfoCommand())
                {
                    dbCommand.Connection = db;
                    // Parameter 0 is @HostId, the only parameter BuildGetHostInfoCommand adds.
                    dbCommand.Parameters[0].Value = hostId;
                    using (var dataReader = dbCommand.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            var hostType = dataReader["HostType"].ToString();
                            // NOTE: HostSubType not part of select
                            var serialized = dataReader["Serialized"].ToString();

                            var hostInfo = sensorHostInfoFactory(hostType, serialized);
                            hostInfos.Add(hostInfo);
                        }
                    }
                }
            }

            // HostId is the primary key, so there is at most one row, and an empty result gives
            // null.
            return hostInfos.Count > 0 ? hostInfos[0] : null;
        }

        /// <summary>
        /// Soft-deleted rows are left out. Rows with a NULL HostType are left out too, because NULL
        /// &lt;&gt; 'Deleted' is not true in SQL.
        /// </summary>
        public ISensorHostInfo[] GetAllButDeletedHostInfos()
        {
            CheckInitialized();
            var hostInfos = new List<ISensorHostInfo>();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = new SQLiteCommand(
                    "SELECT HostType, Serialized FROM SensorHostInfo WHERE HostType <> 'Deleted';"
                ))
                {
                    dbCommand.Connection = db;
                    using (var dataReader = dbCommand.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            var hostType = dataReader["HostType"].ToString();
                            // NOTE: HostSubType not part of select
                            var serialized = dataReader["Serialized"].ToString();

                            var hostInfo = sensorHostInfoFactory(hostType, serialized);
                            hostInfos.Add(hostInfo);
                        }
                    }
                }
            }

            return hostInfos.ToArray();
        }

        /// <summary>
        /// Returns every row, soft-deleted ones included, with no filter. VerifySensorHostTable
        /// uses it to find rows to purge.
        /// </summary>
        public List<ISensorHostInfo> ReallyGetALLHostInfos()
        {
            var dbCommand = new SQLiteCommand("SELECT HostType, Serialized FROM SensorHostInfo");
            return ExecuteQuery(dbCommand, GetHostInfoRowHandler);
        }

        /// <summary>
        /// The caller must set parameter 0 to the host ID before executing.
        /// </summary>
        private SQLiteCommand BuildGetHostInfoCommand()
        {
            var dbCommand = new SQLiteCommand(
                "SELECT HostType, Serialized FROM SensorHostInfo WHERE HostId = @HostId;"
            );
            dbCommand.Parameters.Add("@HostId", DbType.String);
            return dbCommand;
        }

        /// <summary>
        /// Packs an upsert into one command text. The UPDATE runs first, and the INSERT...SELECT
        /// adds the row only when changes() reports zero rows touched by that UPDATE. For a new
        /// HostId the UPDATE changes 0 rows, so the INSERT runs; for an existing one it changes 1
        /// row, so the INSERT selects nothing.
        /// </summary>
        private SQLiteCommand BuildUpsertHostInfoCommand()
        {
            var dbCommand = new SQLiteCommand(
                _updateHostInfoSql +
                " INSERT INTO SensorHostInfo (HostId, ProjectId, LastSuccessfullPollTime, Name,SerialNumber,HostType,HostSubType,Serialized ) "
                + " SELECT @HostId, @ProjectId, @LastSuccessfullPollTime, @Name, @SerialNumber, @HostType, @HostSubType, @Serialized "
                + " WHERE changes() == 0;"
            );
            dbCommand.Parameters.Add("@HostId", DbType.String);
            dbCommand.Parameters.Add("@ProjectId", DbType.String);
            dbCommand.Parameters.Add("@LastSuccessfullPollTime", DbType.String);
            dbCommand.Parameters.Add("@Name", DbType.String);
            dbCommand.Parameters.Add("@SerialNumber", DbType.String);
            dbCommand.Parameters.Add("@HostType", DbType.String);
            dbCommand.Parameters.Add("@HostSubType", DbType.String);
            dbCommand.Parameters.Add("@Serialized", DbType.String);
            return dbCommand;
        }

        private SQLiteCommand BuildMarkDeleteHostInfoCommand()
        {
            var dbCommand = new SQLiteCommand(_markDeleteHostInfoSql);
            dbCommand.Parameters.Add("@HostId", DbType.String);
            return dbCommand;
        }

        private SQLiteCommand BuildDeleteHostInfoCommand()
        {
            var dbCommand = new SQLiteCommand(_deleteHostInfoSql);
            dbCommand.Parameters.Add("@HostId", DbType.String);
            return dbCommand;
        }

        /// <summary>
        /// Writes all hosts in one transaction. If an item throws, Commit is never reached and
        /// disposing the transaction rolls back every row written so far. A null collection throws
        /// before a connection is opened.
        /// </summary>
        public void UpsertHostInfos(IEnumerable<ISensorHostInfo> hostInfos)
        {
            if (hostInfos == null)
            {
                throw new ArgumentNullException("hostInfos");
            }

            CheckInitialized();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildUpsertHostInfoCommand())
                {
                    dbCommand.Connection = db;
                    // The transaction also batches the writes, so SQLite doesn't commit each row
                    // to disk one at a time.
                    using (var transaction = db.BeginTransaction())
                    {
                        foreach (var hostInfo in hostInfos)
                        {
                            UpdateOrUpsertHostInfo(dbCommand, hostInfo);
                        }

                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Hosts whose HostId appears in originalHostInfos are merged with the matching original
        /// before being written; the rest are written as given. If several originals share a
        /// HostId, the host is merged and written once per match, the later write replacing the
        /// earlier. originalHostInfos is not null-checked, so Any throws on null.
        /// </summary>
        public void MUpsertHostInfos(IEnumerable<ISensorHostInfo> hostInfos, IEnumerable<ISensorHostInfo> originalHostInfos)
        {
            if (hostInfos == null)
            {
                throw new ArgumentNullException("hostInfos");
            }

            CheckInitialized();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildUpsertHostInfoCommand())
                {
                    dbCommand.Connection = db;
                    using (var transaction = db.BeginTransaction())
                    {
                        foreach (var hostInfo in hostInfos)
                        {
                            if (originalHostInfos.Any(x => x.HostId == hostInfo.HostId))
                            {
                                //UPDATE
                                foreach (var originalHostInfo in originalHostInfos)
                                {
                                    if (hostInfo.HostId == originalHostInfo.HostId)
                                    {
                                        // MergedHostInfo changes hostInfo in place, so the
                                        // caller's object leaves this method altered.
                                        UpdateOrUpsertHostInfo(dbCommand, MergedHostInfo(hostInfo, originalHostInfo));
                                    }
                                }
                                continue;
                            }
                            
                            //NEW
                            UpdateOrUpsertHostInfo(dbCommand, hostInfo);
                        }

                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Hard-deletes one host row in its own transaction. A HostId with no row changes nothing
        /// and raises no error.
        /// </summary>
        public void DeleteHostInfo(Guid hostId)
        {
            CheckInitialized();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildDeleteHostInfoCommand())
                {
                    dbCommand.Connection = db;
                    using (var transaction = db.BeginTransaction())
                    {
                        DeleteHostInfo(dbCommand, hostId);
                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Soft delete: the shared DeleteHostInfo helper runs the mark-delete UPDATE here, so the
        /// row stays with both type columns set to 'Deleted'.
        /// </summary>
        public void MarkDeleteHostInfo(ISensorHostInfo hostInfo)
        {
            if (hostInfo == null)
            {
                throw new ArgumentNullException("hostInfo");
            }

            CheckInitialized();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildMarkDeleteHostInfoCommand())
                {
                    dbCommand.Connection = db;
                    using (var transaction = db.BeginTransaction())
                    {
                        DeleteHostInfo(dbCommand, hostInfo.HostId);
                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Single-item form of UpsertHostInfos: it inserts the host or replaces every column of its
        /// existing row.
        /// </summary>
        public void UpsertHostInfo(ISensorHostInfo nodeInfo)
        {
            if (nodeInfo == null)
            {
                throw new ArgumentNullException("nodeInfo");
            }

            CheckInitialized();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildUpsertHostInfoCommand())
                {
                    dbCommand.Connection = db;
                    using (var transaction = db.BeginTransaction())
                    {
                        UpdateOrUpsertHostInfo(dbCommand, nodeInfo);

                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Fills the named parameters from one host and executes whichever command it was given.
        /// With the upsert command a missing row is created; with the update-only command a missing
        /// row is left absent.
        /// </summary>
        private void UpdateOrUpsertHostInfo(SQLiteCommand dbCommand, ISensorHostInfo hostInfo)
        {
            dbCommand.Parameters["@HostId"].Value = hostInfo.HostId;
            dbCommand.Parameters["@ProjectId"].Value = hostInfo.ProjectId;
            // The poll time is stored as DateTime ticks, so ordering and comparisons on the column
            // follow time order.
            dbCommand.Parameters["@LastSuccessfullPollTime"].Value = hostInfo.LastSuccessfullPollTime.Ticks;
            dbCommand.Parameters["@Name"].Value = hostInfo.Name;
            dbCommand.Parameters["@SerialNumber"].Value = hostInfo.SerialNumber;
            dbCommand.Parameters["@HostType"].Value = hostInfo.HostType;
            dbCommand.Parameters["@HostSubType"].Value = hostInfo.HostSubType;
            // The whole host object is saved as Newtonsoft JSON. The factory later rebuilds it
            // from that JSON, so properties that JSON serialization skips don't survive a round
            // trip.
            dbCommand.Parameters["@Serialized"].Value = JsonConvert.SerializeObject(hostInfo); ;
            dbCommand.ExecuteNonQuery();
        }

        private void DeleteHostInfo(SQLiteCommand dbCommand, Guid hostId)
        {
            dbCommand.Parameters["@HostId"].Value = hostId;
            dbCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Copies each readable and writable public property of THostInfo from mergeInfo onto
        /// hostInfo when mergeInfo's value is non-null, then returns hostInfo. For example, if
        /// mergeInfo.Name is "X", hostInfo.Name becomes "X". If mergeInfo.Name is null, hostInfo
        /// keeps its own Name.
        /// </summary>
        private THostInfo MergedHostInfo<THostInfo>(THostInfo hostInfo, THostInfo mergeInfo) where THostInfo : ISensorHostInfo
        {
            // Properties come from the static type THostInfo, not the runtime type. Read-only or
            // write-only properties are skipped.
            foreach (var prop in typeof(THostInfo).GetProperties().Where(prop => prop.CanRead && prop.CanWrite))
            {
                var value = prop.GetValue(mergeInfo, null);

                // Value-type properties box to non-null, so they are always copied from mergeInfo.
                // Only null references and empty nullables keep hostInfo's value.
                if (value != null)
                {
                    prop.SetValue(hostInfo, value, null);
                }
            }

            return hostInfo;
        }

        /// <summary>
        /// Same parameter set as the upsert command, so UpdateOrUpsertHostInfo can fill either one.
        /// </summary>
        private SQLiteCommand BuildUpdateHostInfoCommand()
        {
            var dbCommand = new SQLiteCommand(
                _updateHostInfoSql
            );
            dbCommand.Parameters.Add("@HostId", DbType.String);
            dbCommand.Parameters.Add("@ProjectId", DbType.String);
            dbCommand.Parameters.Add("@LastSuccessfullPollTime", DbType.String);
            dbCommand.Parameters.Add("@Name", DbType.String);
            dbCommand.Parameters.Add("@SerialNumber", DbType.String);
            dbCommand.Parameters.Add("@HostType", DbType.String);
            dbCommand.Parameters.Add("@HostSubType", DbType.String);
            dbCommand.Parameters.Add("@Serialized", DbType.String);
            return dbCommand;
        }

        /// <summary>
        /// Updates an existing host row only. For an unknown HostId the UPDATE matches nothing and
        /// no row is created.
        /// </summary>
        public void UpdateHostInfo(ISensorHostInfo hostInfo)
        {
            if (hostInfo == null)
            {
                throw new ArgumentNullException("hostInfo");
            }

            CheckInitialized();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildUpdateHostInfoCommand())
                {
                    dbCommand.Connection = db;
                    using (var transaction = db.BeginTransaction())
                    {
                        UpdateOrUpsertHostInfo(dbCommand, hostInfo);
                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// ReadingId is an INTEGER PRIMARY KEY, so SQLite assigns it as a rising row ID.
        /// GetMaxReadingId and GetReadingsAfterReadingId use it as a cursor. Time holds DateTime
        /// ticks.
        /// </summary>
        private void VerifySensorHostReadingTable()
        {
            var createSql = string.Format(
                "CREATE TABLE {0} " +
                "( ReadingId INTEGER PRIMARY KEY NOT NULL, " +
                " HostId TEXT NOT NULL REFERENCES SensorHostInfo(HostId) ON DELETE CASCADE, " +
                "Time INTEGER NOT NULL, " +
                "Serialized TEXT NOT NULL)",
                "SensorHostReading");
            VerifyTable("SensorHostReading", createSql);

            // The Time index serves queries that filter on time across all hosts. The (HostId,
            // Time desc) index serves per-host range and newest-first lookups.
            var timeIndexCreateSql = string.Format(
                "CREATE INDEX {0} ON {1} (Time);",
                "TimeIndex",
                "SensorHostReading");
            VerifyIndex("TimeIndex", timeIndexCreateSql);

            var hostIdTimeIndexCreateSql = string.Format(
                "CREATE INDEX {0} ON {1} (HostId, Time desc);",  // descending to speedup lookups with greater than conditions
                "HostIdTimeIndex",
                "SensorHostReading");
            VerifyIndex("HostIdTimeIndex", hostIdTimeIndexCreateSql);
        }

        /// <summary>
        /// Each observation value is keyed by host, logger channel, sensor channel and time. The
        /// composite primary key is what lets InsertObservations ignore duplicates and
        /// UpsertObservations replace them.
        /// </summary>
        private void VerifyObservationTable()
        {
            var createSql = string.Format(
                "CREATE TABLE {0} " +
                "( HostId TEXT NOT NULL, " +
                " LoggerChannel INTEGER NOT NULL, " +
                " SensorChannel INTEGER NOT NULL, " +
                " Time INTEGER NOT NULL, " +
                " Value TEXT NOT NULL, " +
                " PRIMARY KEY (HostId, LoggerChannel, SensorChannel, Time))",
                "Observation");
            VerifyTable("Observation", createSql);
        }

        /// <summary>
        /// Same UPDATE-then-INSERT-where-changes()==0 upsert as the host command, keyed by HostId
        /// and Time. If duplicate rows already share that key, the UPDATE rewrites all of them and
        /// nothing is inserted.
        /// </summary>
        private SQLiteCommand BuildUpsertReadingCommand()
        {
            var dbCommand = new SQLiteCommand(
                "UPDATE SensorHostReading SET Serialized = @Serialized where HostId = @HostId and Time = @Time;"
                + "INSERT INTO SensorHostReading (HostId, Time, Serialized) "
                + "select @HostId, @Time, @Serialized "
                + "where changes() == 0;"
            );
            dbCommand.Parameters.Add("@HostId", DbType.String);
            dbCommand.Parameters.Add("@Time", DbType.Int64);
            dbCommand.Parameters.Add("@Serialized", DbType.String);
            return dbCommand;
        }

        /// <summary>
        /// Replaces the JSON of the reading already stored for each host and time, or inserts it
        /// when there is none, all in one transaction.
        /// </summary>
        public void UpsertReadings<TReading>(IEnumerable<TReading> readings) where TReading : ISensorHostReading
        {
            if (readings == null)
            {
                throw new ArgumentNullException("readings");
            }

            CheckInitialized();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildUpsertReadingCommand())
                {
                    dbCommand.Connection = db;
                    using (var transaction = db.BeginTransaction())
                    {
                        foreach (var reading in readings)
                        {
                            dbCommand.Parameters["@HostId"].Value = reading.HostId;
                            // Time is written as ticks, matching the range queries that compare
                            // against startTime.Ticks and endTime.Ticks.
                            dbCommand.Parameters["@Time"].Value = reading.Time.Ticks;
                            dbCommand.Parameters["@Serialized"].Value = JsonConvert.SerializeObject(reading);
                            dbCommand.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// On a host with no readings, MIN and MAX still return one row, holding two NULLs.
        /// GetFullRange turns those into "0".
        /// </summary>
        private SQLiteCommand BuildGetRangeCommand()
        {
            var dbCommand = new SQLiteCommand(
                " SELECT MIN(Time), MAX(Time) FROM SensorHostReading WHERE HostId=@HostId"
            );
            dbCommand.Parameters.Add("@HostId", DbType.String);
            return dbCommand;
        }

        /// <summary>
        /// Plain insert with no key check: recording the same host and time twice leaves two rows,
        /// each with its own ReadingId.
        /// </summary>
        private SQLiteCommand BuildInsertReadingCommand()
        {
            var dbCommand = new SQLiteCommand(
                " INSERT INTO SensorHostReading (HostId, Time, Serialized ) "
                + " SELECT @HostId, @Time, @Serialized "
            );
            dbCommand.Parameters.Add("@HostId", DbType.String);
            dbCommand.Parameters.Add("@Time", DbType.Int64);
            dbCommand.Parameters.Add("@Serialized", DbType.String);
            return dbCommand;
        }

        /// <summary>
        /// Appends readings in one transaction. Use UpsertReadings when a repeated host and time
        /// should replace the stored reading instead.
        /// </summary>
        public void RecordReadings<TReading>(IEnumerable<TReading> readings) where TReading : ISensorHostReading
        {
            if (readings == null)
            {
                throw new ArgumentNullException("readings");
            }

            CheckInitialized();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildInsertReadingCommand())
                {
                    dbCommand.Connection = db;
                    using (var transaction = db.BeginTransaction())
                    {
                        foreach (var reading in readings)
                        {
                            dbCommand.Parameters["@HostId"].Value = reading.HostId;
                            dbCommand.Parameters["@Time"].Value = reading.Time.Ticks;
                            dbCommand.Parameters["@Serialized"].Value = JsonConvert.SerializeObject(reading);
                            dbCommand.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Returns readings with start &lt;= Time &lt;= end, both ends inclusive, oldest first.
        /// Unless includeUnusable is set, readings whose IsUsable is false are dropped.
        /// </summary>
        public List<TReading> GetReadingsList<TReading>(Guid sensorHostId
            , DateTime startTime, DateTime endTime, bool includeUnusable)
            where TReading : ISensorHostReading, new()
        {
            CheckInitialized();
            var readings = new List<TReading>();
            uint unusableRemovedCount = 0;
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildGetReadingsCommand())
                {
                    dbCommand.Connection = db;
                    dbCommand.Parameters[0].Value = sensorHostId;
                    dbCommand.Parameters[1].Value = startTime.Ticks;
                    dbCommand.Parameters[2].Value = endTime.Ticks;
                    using (var dataReader = dbCommand.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            var serialized = dataReader[0].ToString();
                            // Each row's JSON is deserialized into TReading. The new() constraint
                            // gives Newtonsoft a parameterless constructor to call.
                            var reading = JsonConvert.DeserializeObject<TReading>(serialized);

                            if (includeUnusable || reading.IsUsable())
                            {
                                readings.Add(reading);
                            }
                            else
                            {
                                unusableRemovedCount += 1;
                            }
                        }
                    }
                }
            }

            return readings;
        }

        /// <summary>
        /// Array form of GetReadingsList with the same inclusive range and usability filter.
        /// </summary>
        public TReading[] GetReadings<TReading>(Guid sensorHostId
                                                   , DateTime startTime
                                                   , DateTime endTime
                                                   , bool includeUnusable) where TReading : ISensorHostReading, new()
        {
            return GetReadingsList<TReading>(sensorHostId, startTime, endTime, includeUnusable).ToArray();
        }

        /// <summary>
        /// Returns the usable readings among the host's 10 newest, newest first. It logs one debug
        /// line with the count of unusable ones it skipped.
        /// </summary>
        public TReading[] GetReadings<TReading>(Guid sensorHostId) where TReading : ISensorHostReading, new()
        {
            CheckInitialized();
            var readings = new List<TReading>();
            int unusableRemovedCount = 0;
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildTopReadingsCommand())
                {
                    dbCommand.Connection = db;
                    dbCommand.Parameters[0].Value = sensorHostId;
                    using (var dataReader = dbCommand.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            // A JSON string "NaN" becomes null before deserializing, so such a
                            // field reads as null instead of failing to convert to a number.
                            var serialized = dataReader[0].ToString().Replace("\"NaN\"", "null");
                            var reading  = JsonConvert.DeserializeObject<TReading>(serialized);

                            if (reading.IsUsable())
                            {
                                readings.Add(reading);
                            }
                            else
                            {
                                unusableRemovedCount++;
                            }
                        }
                    }
                }
            }

            if (unusableRemovedCount > 0)
            {
                ApplicationLog.AddEntry(new LogEntry(MessageLevel.Debug, ClassName, String.Format(
                    "GetReadings: {0} unusable readings for host '{1}' found", unusableRemovedCount, sensorHostId)));
            }

            return readings.ToArray();
        }

        /// <summary>
        /// Deserializes the Serialized column by name. This works with any SELECT that includes
        /// that column.
        /// </summary>
        private TReading GetReadingRowHandler<TReading>(SQLiteDataReader dataReader)
        {
            return JsonConvert.DeserializeObject<TReading>(dataReader["Serialized"].ToString());
        }

        /// <summary>
        /// Walks backwards from startTime in pages of 100 until it finds a usable reading, or
        /// returns default once a page comes back empty. The number of unusable readings seen is
        /// logged before returning default.
        /// </summary>
        public TReading GetMostRecentUsableReading<TReading>(Guid nodeId, DateTime startTime)
            where TReading : ISensorHostReading, new()
        {
            List<TReading> readings = null;
            var unusableCount = 0;
            // Each page moves startTime to the oldest reading Time seen, and the next query asks
            // for Time strictly before it. For example, with start T and a page of 100 unusable
            // readings ending at T-100, the next page asks for Time < T-100.
            do
            {
                var dbCommand =
                    new SQLiteCommand("SELECT Serialized FROM SensorHostReading " +
                    "WHERE HostId = @HostId AND Time < @Time " +
                    " ORDER BY Time DESC LIMIT 100;");
                dbCommand.Parameters.Add("@HostId", DbType.String).Value = nodeId.ToString();
                dbCommand.Parameters.Add("@Time", DbType.Int64).Value = startTime.Ticks;
                readings = ExecuteQuery(dbCommand, GetReadingRowHandler<TReading>);
                foreach (var reading in readings)
                {
                    if (reading.IsUsable())
                    {
                        return reading;
                    }

                    // The comparison uses the Time deserialized from the JSON, not the Time
                    // column, so the cursor moves only when the two agree.
                    startTime = reading.Time < startTime ? reading.Time : startTime;
                    unusableCount++;
                }
            } while (readings.Count > 0);

            ApplicationLog.AddEntry(new LogEntry(
                MessageLevel.Debug,
                ClassName,
                String.Format("GetPreviousReading: {0} unusable readings for host '{1}'", unusableCount, nodeId)));
            return default(TReading);
        }

        /// <summary>
        /// Looks at no more than the 5 readings before startTime, newest first. It returns the
        /// first usable one, logs each unusable one, and returns default if none of the 5 is
        /// usable.
        /// </summary>
        public TReading GetPreviousReading<TReading>(Guid nodeId, DateTime startTime)
                        where TReading : ISensorHostReading, new()
        {
            var dbCommand =
                new SQLiteCommand("SELECT Serialized FROM SensorHostReading " +
                "WHERE HostId = @HostId AND Time < @Time " +
                " ORDER BY Time DESC LIMIT 5;");
            dbCommand.Parameters.Add("@HostId", DbType.String).Value = nodeId.ToString();
            dbCommand.Parameters.Add("@Time", DbType.Int64).Value = startTime.Ticks;
            var readings = ExecuteQuery(dbCommand, GetReadingRowHandler<TReading>);
            foreach (var reading in readings)
            {
                if (reading.IsUsable())
                {
                    return reading;
                }

                ApplicationLog.AddEntry(new LogEntry(
                           MessageLevel.Debug,
                           ClassName,
                           String.Format("GetPreviousReading: unusable reading for host '{0}' found", nodeId)));
            }
            return default(TReading);
        }

        /// <summary>
        /// Returns the newest reading for the host with no usability check, or default when the
        /// host has no readings.
        /// </summary>
        public TReading GetLastHostReading<TReading>(Guid nodeId)
                        where TReading : ISensorHostReading, new()
        {
            var dbCommand =
                new SQLiteCommand("SELECT Serialized FROM SensorHostReading WHERE HostId = @HostId "
                     + " ORDER BY Time DESC LIMIT 1;");
            dbCommand.Parameters.Add("@HostId", DbType.String).Value = nodeId.ToString();
            var readings = ExecuteQuery(dbCommand, GetReadingRowHandler<TReading>);
            return readings.FirstOrDefault();
        }

        /// <summary>
        /// Checks the host's 5 oldest readings, oldest first, and returns the first usable one. It
        /// logs each unusable one and returns default if all 5 are unusable.
        /// </summary>
        public TReading GetFirstNodeReading<TReading>(Guid nodeId)
                    where TReading : ISensorHostReading, new()
        {
            var dbCommand =
                new SQLiteCommand("SELECT Serialized FROM SensorHostReading WHERE HostId = @HostId " +
                 "ORDER BY Time ASC LIMIT 5;");
            dbCommand.Parameters.Add("@HostId", DbType.String).Value = nodeId.ToString();
            var readings = ExecuteQuery(dbCommand, GetReadingRowHandler<TReading>);
            foreach (var reading in readings)
            {
                if (reading.IsUsable())
                {
                    return reading;
                }

                ApplicationLog.AddEntry(new LogEntry(
                    MessageLevel.Debug,
                    ClassName,
                    String.Format("GetFirstNodeReading: unusable reading for host '{0}' found", nodeId)));
            }
            return default(TReading);
        }

        /// <summary>
        /// Returns the host's earliest and latest reading times as tick strings in slots 0 and 1. A
        /// host with no readings gets "0" and "0".
        /// </summary>
        public string[] GetFullRange(Guid sensorHostId)
        {
            CheckInitialized();
            var ranges = new string[2];
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildGetRangeCommand())
                {
                    dbCommand.Connection = db;
                    dbCommand.Parameters[0].Value = sensorHostId;
                    using (var dataReader = dbCommand.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            // A NULL aggregate reads as DBNull, whose ToString is an empty string.
                            // That case maps to "0".
                            var startTime = dataReader[0].ToString() == "" ? "0" : dataReader[0].ToString();
                            var endTime = dataReader[1].ToString() == "" ? "0" : dataReader[1].ToString();
                            ranges[0] = startTime;
                            ranges[1] = endTime;
                        }
                    }
                }
            }

            return ranges;
        }

        /// <summary>
        /// Returns the readings added after the given ReadingId for hosts in nodeIds, scanning
        /// every later row and filtering in the row handler rather than in SQL.
        /// </summary>
        public List<TReading> GetReadingsAfterReadingId<TReading>(ulong readingId, List<Guid> nodeIds) where TReading : ISensorHostReading
        {
            var dbCommand =
                new SQLiteCommand("SELECT HostId, Serialized FROM SensorHostReading WHERE ReadingId > @ReadingId");
            dbCommand.Parameters.Add("@ReadingId", DbType.Int64).Value = readingId;
            var selector = new HostInListRowHandler(nodeIds);
            return ExecuteQuery(dbCommand, selector.RowHandler<TReading>);
        }

        /// <summary>
        /// Reads column 0 as text. An empty value, which is what MAX over an empty table gives,
        /// becomes null rather than a parse error.
        /// </summary>
        public ulong? LastReadingIdRowHandler(SQLiteDataReader dataReader)
        {
            var lastReadingId = dataReader[0].ToString();
            if (String.IsNullOrEmpty(lastReadingId))
                return null;

            return ulong.Parse(lastReadingId);
        }

        /// <summary>
        /// Returns the highest ReadingId, or null when the table is empty. Callers can pass it
        /// later to GetReadingsAfterReadingId to fetch only newer rows.
        /// </summary>
        public ulong? GetMaxReadingId()
        {
            var dbCommand =
                new SQLiteCommand("SELECT MAX(ReadingId) FROM SensorHostReading");
            var readings = ExecuteQuery(dbCommand, LastReadingIdRowHandler);
            return readings.FirstOrDefault();
        }


        /// <summary>
        /// Holds the wanted host IDs in a HashSet, so each row is checked in constant time.
        /// </summary>
        private class HostInListRowHandler
        {
            private readonly HashSet<Guid> _nodeIds;

            public HostInListRowHandler(List<Guid> nodeIds)
            {
                _nodeIds = new HashSet<Guid>(nodeIds);
            }

            /// <summary>
            /// Deserializes a row only when its HostId parses as a GUID in the set. Any other row
            /// yields default(TReading).
            /// </summary>
            public TReading RowHandler<TReading>(SQLiteDataReader dataReader)
            {
                Guid hostId;
                if (!Guid.TryParse(dataReader["HostId"].ToString(), out hostId))
                    return default(TReading);

                if (!_nodeIds.Contains(hostId))
                    return default(TReading);

                return JsonConvert.DeserializeObject<TReading>(dataReader["Serialized"].ToString());
            }
        }

        /// <summary>
        /// The 10 newest readings for one host, which GetReadings(Guid) filters by usability.
        /// </summary>
        private SQLiteCommand BuildTopReadingsCommand()
        {
            var dbCommand = new SQLiteCommand(
                "SELECT Serialized FROM SensorHostReading WHERE HostId = @HostId "
                + "ORDER BY Time DESC LIMIT 10;"
            );
            dbCommand.Parameters.Add("@HostId", DbType.String);
            return dbCommand;
        }

        private SQLiteCommand BuildGetReadingsCommand()
        {
            var dbCommand = new SQLiteCommand(
                "SELECT Serialized FROM SensorHostReading WHERE"
                + " HostId = @HostId AND"
                + " Time >= @StartTime AND"
                + " Time <= @EndTime"
                + " ORDER BY Time ASC;"
            );
            dbCommand.Parameters.Add("@HostId", DbType.String);
            dbCommand.Parameters.Add("@StartTime", DbType.Int64);
            dbCommand.Parameters.Add("@EndTime", DbType.Int64);
            return dbCommand;
        }

        /// <summary>
        /// The cast needs Time to come back as a 64-bit integer. The table's INTEGER column and
        /// tick values give that.
        /// </summary>
        private DateTime GetDateTimeRowHandler(SQLiteDataReader dataReader)
        {
            return new DateTime((long)dataReader["Time"], DateTimeKind.Utc);
        }

        /// <summary>
        /// Returns reading times in the half-open range start &lt;= Time &lt; end. This differs
        /// from GetReadingsList, which includes the end time.
        /// </summary>
        public List<DateTime> GetDateTimesForHost(Guid nodeId, DateTime startTime, DateTime endTime)
        {
            var dbCommand =
                new SQLiteCommand("SELECT Time FROM SensorHostReading WHERE HostId = @HostId"
                + " AND Time >= @StartTime AND Time < @EndTime ORDER BY Time ASC;");
            dbCommand.Parameters.Add("@HostId", DbType.String).Value = nodeId.ToString();
            dbCommand.Parameters.Add("@StartTime", DbType.String).Value = startTime.Ticks;
            dbCommand.Parameters.Add("@EndTime", DbType.String).Value = endTime.Ticks;
            return ExecuteQuery(dbCommand, GetDateTimeRowHandler);
        }

        #region observations

        /// <summary>
        /// Writes each observation, replacing the Value of an existing row with the same host, time
        /// and channels. Observations without a logger or sensor channel are skipped rather than
        /// stored.
        /// </summary>
        public void UpsertObservations(IEnumerable<Observation> observations)
        {
            if (observations == null)
            {
                throw new ArgumentNullException("observations");
            }

            CheckInitialized();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildUpsertObservationCommand())
                {
                    dbCommand.Connection = db;
                    using (var transaction = db.BeginTransaction())
                    {
                        foreach (var observation in observations)
                        {
                            // LoggerChannel and SensorChannel are both part of the primary key and
                            // are declared NOT NULL, so an observation missing either one cannot
                            // be stored.
                            if (observation.LoggerChannel == null)
                            {
                                continue;
                            }

                            if (observation.SensorChannel == null)
                            {
                                continue;
                            }

                            dbCommand.Parameters["@HostId"].Value = observation.HostId;
                            dbCommand.Parameters["@Time"].Value = observation.Time.Ticks;
                            dbCommand.Parameters["@LoggerChannel"].Value = observation.LoggerChannel;
                            dbCommand.Parameters["@SensorChannel"].Value = observation.SensorChannel;
                            dbCommand.Parameters["@Value"].Value = observation.Value;
                            dbCommand.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Same UPDATE-then-conditional-INSERT pattern as the reading upsert, here keyed on all
        /// four primary key columns.
        /// </summary>
        private SQLiteCommand BuildUpsertObservationCommand()
        {
            var dbCommand = new SQLiteCommand(
                "UPDATE Observation SET Value = @Value where HostId = @HostId and Time = @Time" +
                " and LoggerChannel = @LoggerChannel and SensorChannel = @SensorChannel;" +
                "INSERT INTO Observation (HostId, Time, LoggerChannel, SensorChannel, Value) " +
                "select @HostId, @Time, @LoggerChannel, @SensorChannel, @Value " +
                "where changes() == 0;");

            dbCommand.Parameters.Add("@HostId", DbType.String);
            dbCommand.Parameters.Add("@Time", DbType.Int64);
            dbCommand.Parameters.Add("@LoggerChannel", DbType.Int64);
            dbCommand.Parameters.Add("@SensorChannel", DbType.Int64);
            dbCommand.Parameters.Add("@Value", DbType.VarNumeric);
            return dbCommand;
        }

        /// <summary>
        /// Adds observations, keeping the stored value when a row with the same key already exists.
        /// Entries missing a channel are skipped.
        /// </summary>
        public void InsertObservations(IEnumerable<Observation> observations)
        {
            if (observations == null)
            {
                throw new ArgumentNullException("observations");
            }

            CheckInitialized();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildInsertObservationCommand())
                {
                    dbCommand.Connection = db;
                    using (var transaction = db.BeginTransaction())
                    {
                        foreach (var observation in observations)
                        {
                            if (observation.LoggerChannel == null)
                            {
                                continue;
                            }

                            if (observation.SensorChannel == null)
                            {
                                continue;
                            }

                            dbCommand.Parameters["@HostId"].Value = observation.HostId;
                            dbCommand.Parameters["@Time"].Value = observation.Time.Ticks;
                            dbCommand.Parameters["@LoggerChannel"].Value = observation.LoggerChannel;
                            dbCommand.Parameters["@SensorChannel"].Value = observation.SensorChannel;
                            dbCommand.Parameters["@Value"].Value = observation.Value;
                            dbCommand.ExecuteNonQuery();
                        }

                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Builds observations for one mapped channel of a GeoNet T3 host from full data readings
        /// and inserts them. The LoggerChannel and SensorChannel come from the map. A reading
        /// produces no observation when its raw value is null, or when conversion returns null on
        /// sensor channel 0. Other sensor channels store the raw value unchanged.
        /// </summary>
        public void InsertObservations(RawDataLocation map, Guid hostId, ICollection<GeoNetFullDataReading> readings)
        {
            var observations = new List<Observation>();
            // A minimal host info with only HostId and DeviceType set. On sensor channel 0 it is
            // handed to the converter, with Version filled in per reading.
            var hostInfo = new GeoNetSensorHostInfo
            {
                HostId = hostId,
                DeviceType = DeviceType.T3.ToString()
            };

            var gnSensorInfo = new GeoNetSensorInfo
            {
                ParentHostId = hostId,
                LoggerChannel = map.LoggerChannel(DeviceType.T3),
                SensorChannel = map.SensorChannel(DeviceType.T3),
                MappingRawDataLocation = map
            };

            //If there is no logger channel then this is coming across as "-1", but this
            //should never happen
            if (gnSensorInfo.LoggerChannel <= 0)
            {
                // A logger channel of zero or less writes nothing and returns before any reading
                // is looked at.
                return;
            }

            foreach (var reading in readings)
            {
                // The map picks this sensor's value out of each full reading. Null means the
                // reading has no data for it.
                double? value = gnSensorInfo.MappingRawDataLocation.GetRawData(reading);
                if (value != null)
                {
                    var observation = new Observation
                    {
                        HostId = gnSensorInfo.ParentHostId,
                        Time = reading.Time
                    };

                    // Sensor channel 0 values go through DigitalTemperatureConverter, built for
                    // each reading from the shared host info and this sensor's info. Readings it
                    // can't convert are dropped.
                    if (gnSensorInfo.SensorChannel == 0)
                    {
                        // hostInfo is shared across the loop and updated per reading before the
                        // converter is built.
                        hostInfo.Version = reading.Version;

                        var converter = new DigitalTemperatureConverter(hostInfo, gnSensorInfo);
                        double? result = converter.Convert(value);
                        if (!result.HasValue)
                            continue;
                        observation.Value = result.Value;
                    }
                    else
                    {
                        //Don't need to worry about nulls here.
                        observation.Value = value.Value;
                    }
                    observation.LoggerChannel = gnSensorInfo.LoggerChannel;
                    observation.SensorChannel = gnSensorInfo.SensorChannel;
                    observations.Add(observation);
                }
            }

            // Goes through the insert-or-ignore path, so values already stored for the same host,
            // channels and time are kept.
            InsertObservations(observations);
        }

        /// <summary>
        /// INSERT OR IGNORE makes a duplicate (HostId, LoggerChannel, SensorChannel, Time) a silent
        /// no-op, so the first stored Value wins.
        /// </summary>
        private SQLiteCommand BuildInsertObservationCommand()
        {
            //Ignore statements that would have violated PRIMARY KEY constraint
            var dbCommand = new SQLiteCommand(
                "INSERT OR IGNORE INTO Observation (HostId, Time, LoggerChannel, SensorChannel, Value) " +
                "select @HostId, @Time, @LoggerChannel, @SensorChannel, @Value"
            );
            dbCommand.Parameters.Add("@HostId", DbType.String);
            dbCommand.Parameters.Add("@Time", DbType.Int64);
            dbCommand.Parameters.Add("@LoggerChannel", DbType.Int64);
            dbCommand.Parameters.Add("@SensorChannel", DbType.Int64);
            dbCommand.Parameters.Add("@Value", DbType.VarNumeric);
            return dbCommand;
        }

        /// <summary>
        /// Returns one host's observations for a single logger/sensor channel pair with start &lt;=
        /// Time &lt;= end, oldest first.
        /// </summary>
        public List<Observation> GetSensorObservationsList(Guid sensorHostId
            , DateTime startTime, DateTime endTime, int loggerChannel, int sensorChannel)
        {
            CheckInitialized();
            var observations = new List<Observation>();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildGetSensorObservationsCommand())
                {
                    dbCommand.Connection = db;
                    dbCommand.Parameters[0].Value = sensorHostId;
                    dbCommand.Parameters[1].Value = startTime.Ticks;
                    dbCommand.Parameters[2].Value = endTime.Ticks;
                    dbCommand.Parameters[3].Value = loggerChannel;
                    dbCommand.Parameters[4].Value = sensorChannel;
                    return ExecuteQuery(dbCommand, GetObservationRowHandler);
                }
            }
        }

        /// <summary>
        /// Returns every channel's observations for the host with start &lt;= Time &lt;= end,
        /// ordered by Time.
        /// </summary>
        public List<Observation> GetObservationsList(Guid sensorHostId
            , DateTime startTime, DateTime endTime)
        {
            CheckInitialized();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildGetObservationsCommand())
                {
                    dbCommand.Connection = db;
                    dbCommand.Parameters[0].Value = sensorHostId;
                    dbCommand.Parameters[1].Value = startTime.Ticks;
                    dbCommand.Parameters[2].Value = endTime.Ticks;
                    return ExecuteQuery(dbCommand, GetObservationRowHandler);
                }
            }
        }

        /// <summary>
        /// Lists each timestamp in the range where the host has values on the given sensor channel,
        /// excluding logger channel 0, with how many there are. For example, rows at tick T on
        /// logger channels 0, 1, 2 and 3 give one candidate (T, 3).
        /// </summary>
        public List<SeriesCandidate> GetSeriesCandidates(
            Guid sensorHostId, DateTime startTime, DateTime endTime
            , int sensorChannel
            )
        {
            CheckInitialized();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildGetSeriesCandidatesCommand())
                {
                    dbCommand.Connection = db;
                    dbCommand.Parameters[0].Value = sensorHostId;
                    dbCommand.Parameters[1].Value = startTime.Ticks;
                    dbCommand.Parameters[2].Value = endTime.Ticks;
                    dbCommand.Parameters[3].Value = sensorChannel;
                    return ExecuteQuery(dbCommand, GetSeriesCandidateRowHandler);
                }
            }

        }

        /// <summary>
        /// Returns every observation for the host at exactly timeStamp on the given sensor channel,
        /// excluding logger channel 0. Together with GetSeriesCandidates, it lets a caller pick a
        /// timestamp and then load its values.
        /// </summary>
        public List<Observation> GetSeries(
            Guid assignmentNodeId, DateTime timeStamp, int sensorChannel
            )
        {
            CheckInitialized();
            using (var db = GetConnection())
            {
                db.Open();
                using (var dbCommand = BuildGetSeriesCommand())
                {
                    dbCommand.Connection = db;
                    dbCommand.Parameters[0].Value = assignmentNodeId;
                    dbCommand.Parameters[1].Value = timeStamp.Ticks;
                    dbCommand.Parameters[2].Value = sensorChannel;

                    return ExecuteQuery(dbCommand, GetObservationRowHandler);
                }
            }

        }

        /// <summary>
        /// Matches Time exactly in ticks, so the timestamp must equal the stored one to the tick.
        /// </summary>
        private SQLiteCommand BuildGetSeriesCommand()
        {
            var dbCommand = new SQLiteCommand(
                "SELECT HostId, Time, LoggerChannel, SensorChannel, Value FROM Observation WHERE HostId = @HostId AND Time = @Time " +
                "AND SensorChannel = @SensorChannel " +
                "AND LoggerChannel != 0;"

            );
            dbCommand.Parameters.Add("@HostId", DbType.String);
            dbCommand.Parameters.Add("@Time", DbType.Int64);
            dbCommand.Parameters.Add("@SensorChannel", DbType.Int64);
            return dbCommand;
        }

        /// <summary>
        /// Column 0 is the tick time, read as UTC; column 1 is the COUNT(Value) for that time.
        /// </summary>
        private SeriesCandidate GetSeriesCandidateRowHandler(SQLiteDataReader dataReader)
        {
            return new SeriesCandidate
            {
                TimeStamp = new DateTime(long.Parse(dataReader[0].ToString()), DateTimeKind.Utc),
                NumberOfSensors = int.Parse(dataReader[1].ToString())
            };
        }
        /// <summary>
        /// SensorChannel is fixed by the WHERE, so grouping by Time and SensorChannel gives one row
        /// per timestamp.
        /// </summary>
        private SQLiteCommand BuildGetSeriesCandidatesCommand()
        {
            var dbCommand = new SQLiteCommand(
                "SELECT Time, COUNT(Value) FROM Observation WHERE HostId = @HostId " +
                "AND SensorChannel = @SensorChannel " +
                "AND LoggerChannel != 0 " +
                "AND Time >= @StartTime AND Time <= @EndTime GROUP BY Time, SensorChannel " +
                " ORDER BY Time ASC;"
            );
            dbCommand.Parameters.Add("@HostId", DbType.String);
            dbCommand.Parameters.Add("@StartTime", DbType.Int64);
            dbCommand.Parameters.Add("@EndTime", DbType.Int64);
            dbCommand.Parameters.Add("@SensorChannel", DbType.Int64);
            return dbCommand;
        }

        /// <summary>
        /// Parses each column from its text form. The columns must be selected in the order HostId,
        /// Time, LoggerChannel, SensorChannel, Value, and Value must parse as a double.
        /// </summary>
        private Observation GetObservationRowHandler(SQLiteDataReader dataReader)
        {
            return new Observation
            {
                HostId = Guid.Parse(dataReader[0].ToString()),
                Time = new DateTime(long.Parse(dataReader[1].ToString()), DateTimeKind.Utc),
                LoggerChannel = int.Parse(dataReader[2].ToString()),
                SensorChannel = int.Parse(dataReader[3].ToString()),
                Value = double.Parse(dataReader[4].ToString())
            };
        }

        private SQLiteCommand BuildGetObservationsCommand()
        {
            var dbCommand = new SQLiteCommand(
                "SELECT HostId, Time, LoggerChannel, SensorChannel, Value FROM Observation WHERE"
                + " HostId = @HostId AND"
                + " Time >= @StartTime AND"
                + " Time <= @EndTime"
                + " ORDER BY Time ASC;"
            );
            dbCommand.Parameters.Add("@HostId", DbType.String);
            dbCommand.Parameters.Add("@StartTime", DbType.Int64);
            dbCommand.Parameters.Add("@EndTime", DbType.Int64);
            return dbCommand;
        }

        /// <summary>
        /// Parameter order is relied on by position in GetSensorObservationsList: host, start, end,
        /// logger channel, sensor channel.
        /// </summary>
        private SQLiteCommand BuildGetSensorObservationsCommand()
        {
            var dbCommand = new SQLiteCommand(
                "SELECT HostId, Time, LoggerChannel, SensorChannel, Value FROM " +
                "Observation WHERE HostId = @HostId AND " +
                "Time >= @StartTime AND Time <= @EndTime AND " +
                "LoggerChannel = @LoggerChannel AND " +
                "SensorChannel = @SensorChannel " +
                "ORDER BY LoggerChannel ASC, Time ASC;"
            );
            dbCommand.Parameters.Add("@HostId", DbType.String);
            dbCommand.Parameters.Add("@StartTime", DbType.Int64);
            dbCommand.Parameters.Add("@EndTime", DbType.Int64);
            dbCommand.Parameters.Add("@LoggerChannel", DbType.Int64);
            dbCommand.Parameters.Add("@SensorChannel", DbType.Int64);
            return dbCommand;
        }
        #endregion

        /// <summary>
        /// Explicit interface member that forwards to the base class ExecuteNonQuery with the same
        /// command and optional command list.
        /// </summary>
        void ISensorHostInfoRepository.ExecuteNonQuery(SQLiteCommand dbCommand, List<SQLiteCommand> cmdList = null)
        {
            ExecuteNonQuery(dbCommand, cmdList);
        }
    }


}
