/*
 * Persists a GeoNet agent's networks, sensors, sensor-to-host assignments, charts and their links,
 * sensor collections, export order, projects, download progress and firmware alerts in one SQLite
 * file. Many tables keep the whole object as JSON in a Serialized column, plus a few copied fields
 * for WHERE clauses, so writers must keep both in step. Upserts run an UPDATE by key, then an
 * INSERT guarded by changes() == 0. Initialize builds the core tables, runs conversions keyed on
 * the stored version and tidies the data. Host, reading and observation work goes to the host
 * repository given to the constructor.
 */
using Agent.Core.Application;
using Agent.Core.Logging;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.General;
using Agent.Sqlite;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Proxy.StorageClasses;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Agent.GeoNet.Sqlite
{
    /// <summary>
    /// The class acts as its own sensor-info and series-assignment repository: the constructor
    /// points sensorInfoRepository and seriesAssignmentInfoRepository at this instance. The reading
    /// and observation repositories are the host repository object seen through other interfaces.
    /// </summary>
    public class GeoNetSqliteNetworkRepository : SqliteRepository, IGeoNetSensorNetworkInfoRepository, IGeonetSensorInfoRepository, IGeoNetSeriesAssignmentInfoRepository, IProjectRepository, IDownloadRepository
    {
        /// <summary>
        /// GetGeoNetVersion and UpdateGeoNetVersion spell the same key as a literal inside their
        /// SQL, so renaming the key means changing those strings as well as this constant.
        /// </summary>
        private const string GeoNetRepoVersionKey = "GeoNetRepoVersion";

        #region Test Support
        /// <summary>
        /// Builds a repository on a fresh temporary file for tests and hands the path back, so the
        /// caller can pass it to RemoveTestDb afterwards. The host repository passed in must also
        /// implement ISensorHostReadingRepository and IObservationRepository, because the
        /// constructor casts it to both and a failed cast throws InvalidCastException.
        /// </summary>
        public static GeoNetSqliteNetworkRepository CreateTestRepository(ISensorHostInfoRepository sensorHostRepository, ISensorHostReadingRepository sensorHostReadingRepository, out string dbPath)
        {
            // Path.GetTempFileName creates an empty file and returns its name; that file becomes
            // the SQLite database, and Initialize then creates its tables.
            dbPath = Path.GetTempFileName();

            // A null identity is accepted here only because dbPath is supplied: the constructor's
            // null-coalescing picks the file name and never calls GetDbFileName, which would
            // dereference the identity.
            GeoNetSqliteNetworkRepository repository = new GeoNetSqliteNetworkRepository(null, new InMemoryLogWriter(100), sensorHostRepository, dbPath);
            repository.Initialize();

            repository.sensorHostRepository = sensorHostRepository;
            return repository;
        }

        /// <summary>
        /// Tolerates a null path or an already removed file, so it can run in teardown even when
        /// setup failed before a path existed.
        /// </summary>
        public static void RemoveTestDb(string dbPath)
        {
            if (dbPath != null && File.Exists(dbPath))
                File.Delete(dbPath);
        }
        #endregion

        /// <summary>
        /// Source of host lookups for AddChannelIDsToSensorInfo and
        /// ConvertMEMSPartialRawDataToObservations; the constructor rejects null here.
        /// </summary>
        public ISensorHostInfoRepository sensorHostRepository;
        /// <summary>
        /// The same object as sensorHostRepository, cast in the constructor;
        /// ConvertMEMSPartialRawDataToObservations reads raw readings through it.
        /// </summary>
        public ISensorHostReadingRepository sensorHostReadingRepository;
        /// <summary>
        /// Points at this instance after construction; AddChannelIDsToSensorInfo reads and writes
        /// sensors through this field, so replacing it redirects that work.
        /// </summary>
        public IGeonetSensorInfoRepository sensorInfoRepository;
        public IGeoNetSeriesAssignmentInfoRepository seriesAssignmentInfoRepository;
        /// <summary>
        /// The host repository again, cast in the constructor;
        /// ConvertMEMSPartialRawDataToObservations writes observations through it.
        /// </summary>
        public IObservationRepository observationRepository;


        /// <summary>
        /// The database file is _dbFileName when given, otherwise it is derived from the identity
        /// by GetDbFileName. A null sensorHostRepository raises ApplicationException rather than
        /// ArgumentNullException. The object must also implement both interfaces cast below, or
        /// construction fails with InvalidCastException.
        /// </summary>
        public GeoNetSqliteNetworkRepository(IAgentIdentity identity, ILogWriter applicationLog, ISensorHostInfoRepository sensorHostRepository, string _dbFileName = null)
            : base(_dbFileName ?? GetDbFileName(identity), applicationLog)
        {
            if (sensorHostRepository == null)
                throw new ApplicationException("GeoNetSqliteNeworkRepository constructor: SensorHostRepository must not be null");

            this.sensorHostRepository = sensorHostRepository;
            sensorHostReadingRepository = (ISensorHostReadingRepository)sensorHostRepository;
            sensorInfoRepository = this;
            seriesAssignmentInfoRepository = this;
            observationRepository = (IObservationRepository)sensorHostRepository;
        }

        /// <summary>
        /// Places the file in the agent's data directory as "agent_" + ID + ".geonet", so each
        /// agent ID gets its own database file in that directory.
        /// </summary>
        private static string GetDbFileName(IAgentIdentity agentIdentity)
        {
            return Path.Combine(agentIdentity.PathToAgentDataDirectory, "agent_" + agentIdentity.ID + ".geonet");
        }

        protected override string ClassName => "GeoNet.Sqlite.GeoNetSqliteNetworkRepository";

        /// <summary>
        /// The version reported to the base class is the GeoNet value from the Version table, which
        /// is 0 on a database that has never stored one.
        /// </summary>
        public override int GetVersion() => GetGeoNetVersion();

        /// <summary>
        /// The steps run in a fixed order. The Version table must exist before DoPendingConversions
        /// reads the current version through GetGeoNetVersion. The cleanup and time-zone pass come
        /// after the conversions, so they work on the converted schema. CleanupDB reads
        /// SensorExport, a table Initialize does not create itself, so that table has to exist by
        /// the time this step runs.
        /// </summary>
        public void Initialize()
        {
            InitializeBase();
            VerifyNetworkInfoTable();
            VerifySensorInfoTable();
            VerifyVersionTable();

            // The conversions receive the version read now; a new database with no version row
            // passes 0.
            Conversions.DoPendingConversions(this, GetGeoNetVersion(), ApplicationLog);

            // Export rows whose sensor is gone are removed on every start. This also clears what
            // DeleteSensorInfo and DeleteSensorCollection leave behind in SensorExport.
            CleanupDB();

            // Networks without a time zone get the portal time zone that matches the local one.
            SetNetworkTZ();
        }

        /// <summary>
        /// VerifyTable receives the table name and the CREATE text; interpolating the literal just
        /// yields NetworkInfo. The CREATE text has no ProjectId column, so on a new database the
        /// column is also added by the ALTER below. Both statements are needed for every database
        /// to end up with the same columns.
        /// </summary>
        private void VerifyNetworkInfoTable()
        {
            string createTableCommand =
                $"CREATE TABLE {"NetworkInfo"} (" +
                " NetworkId TEXT PRIMARY KEY NOT NULL, " +
                " Name TEXT NOT NULL, " +
                " Description TEXT NULL, " +
                " SerialNumber TEXT NOT NULL, " +
                " Connection TEXT NULL," +
                " Serialized TEXT NOT NULL)";

            base.VerifyTable("NetworkInfo", createTableCommand);

            // add the ProjectId column to the network repo for those who are upgrading
            string addProjectIdColumn = "ALTER TABLE NetworkInfo ADD COLUMN ProjectId TEXT NULL";
            base.VerifyColumn("NetworkInfo", "ProjectId", addProjectIdColumn);
        }

        /// <summary>
        /// The SQL comment line ends with Environment.NewLine, which closes the comment; without
        /// it, the CREATE TABLE on the same line would be part of the comment and never run. Key is
        /// the primary key, so each key holds one row.
        /// </summary>
        private void VerifyVersionTable()
        {
            string createTableCommand =
            $"-- Holds the version of the GeoNet repository " + Environment.NewLine +
            $"CREATE TABLE {"Version"} ( Key TEXT PRIMARY KEY NOT NULL,  Value TEXT NOT NULL )";
            base.VerifyTable("Version", createTableCommand);
        }

        /// <summary>
        /// Keeps SensorExport consistent with SensorInfo by dropping export rows whose sensorid
        /// matches no SensorInfoId. SQLite identifiers are case-insensitive, so sensorid names the
        /// SensorId column.
        /// </summary>
        private void CleanupDB()
        {
            // delete any orphan SensorExports
            SQLiteCommand command = new SQLiteCommand("DELETE FROM SensorExport WHERE sensorid NOT IN (SELECT SensorInfoId FROM SensorInfo);");
            base.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Gives each stored network lacking a TimezoneId the id of the portal time zone that
        /// ReturnPortalTimezone pairs with the machine's local zone. When no entry in
        /// customTimeZoneInfos has that id, Find returns null and ?.Id yields null. The network is
        /// then rewritten still without a zone, and the same lookup repeats on the next Initialize.
        /// Networks that already have a zone are not rewritten.
        /// </summary>
        private void SetNetworkTZ()
        {
            var cmd = new SQLiteCommand("SELECT Serialized FROM NetworkInfo");
            var infos = ExecuteQuery<IGeoNetSensorNetworkInfo>(cmd, HandleNetworkRow);
            foreach (var i in infos)
            {
                if (string.IsNullOrEmpty(i.TimezoneId))
                {
                    i.TimezoneId = PortalTimeZoneUtil.customTimeZoneInfos.Find(
                        o => o.Id.Equals(PortalTimeZoneUtil.ReturnPortalTimezone(TimeZoneInfo.Local.Id)))?.Id;
                    UpsertNetworkInfo(i);
                }
            }
        }

        /// <summary>
        /// Column 0 is Serialized, the only column SetNetworkTZ selects.
        /// </summary>
        private IGeoNetSensorNetworkInfo HandleNetworkRow(SQLiteDataReader reader)
        {
            return DeserializeNetworkInfo(reader[0].ToString());
        }


        /// <summary>
        /// Returns 0 when the table has no GeoNetRepoVersion row, which is the state of a new
        /// database. Returns the stored number when there is one row and throws
        /// ApplicationException for more. The Value is text, so int.Parse turns it back into a
        /// number and throws FormatException on text that isn't an integer.
        /// </summary>
        public int GetGeoNetVersion()
        {
            SQLiteCommand command = new SQLiteCommand(
                "SELECT Value FROM Version WHERE Key = 'GeoNetRepoVersion'; ");

            List<int> versions = ExecuteQuery(command,
                (SQLiteDataReader dataReader) => int.Parse(dataReader["Value"].ToString()));

            switch (versions.Count)
            {
                case 0:
                    return 0;

                case 1:
                    return versions[0];

                default:
                    throw new ApplicationException("GetGeoNetVersion: more than one version retrieved from GeoNet Version table");
            }
        }

        /// <summary>
        /// Upserts the single version row. changes() reports the rows touched by the last finished
        /// statement, which is the UPDATE. On a new database the UPDATE touched 0 rows, so the
        /// INSERT adds the row; on later calls it touched 1, and the INSERT's WHERE selects
        /// nothing. Every upsert in this class uses this UPDATE-then-guarded-INSERT shape.
        /// </summary>
        public void UpdateGeoNetVersion(int version)
        {
            SQLiteCommand command = new SQLiteCommand(
                "UPDATE Version SET Value = @version WHERE key = 'GeoNetRepoVersion';" +
                " INSERT INTO Version (Key, Value) SELECT 'GeoNetRepoVersion', @version WHERE changes() == 0;");

            // The integer is bound as a string because Value is a TEXT column; GetGeoNetVersion
            // parses it back.
            command.Parameters.Add("@version", DbType.String).Value = version;
            base.ExecuteNonQuery(command);
        }

        /// <summary>
        /// The command has no connection; GetAllNetworkInfos attaches its own before executing.
        /// </summary>
        private SQLiteCommand BuildGetNetworkInfosCommand()
        {
            return new SQLiteCommand(
                "SELECT Serialized FROM NetworkInfo;");
        }

        /// <summary>
        /// Every network row is read through LegacyGeoNetSensorNetworkInfo and then wrapped in a
        /// GeoNetSensorNetworkInfo. The JSON that UpsertNetworkInfo writes from the interface
        /// instance must therefore still map onto the legacy type's properties. Under Json.NET's
        /// default settings, JSON members the legacy type lacks are ignored on read.
        /// </summary>
        private IGeoNetSensorNetworkInfo DeserializeNetworkInfo(string serializedNetworkInfo)
        {
            LegacyGeoNetSensorNetworkInfo networkInfo = JsonConvert.DeserializeObject<LegacyGeoNetSensorNetworkInfo>(serializedNetworkInfo);
            return new GeoNetSensorNetworkInfo(networkInfo);
        }


        /// <summary>
        /// Opens its own connection and deserializes every NetworkInfo row; an empty table gives an
        /// empty array. There is no ORDER BY, so callers get SQLite's row order and should not rely
        /// on it.
        /// </summary>
        public IGeoNetSensorNetworkInfo[] GetAllNetworkInfos()
        {
            CheckInitialized();

            List<IGeoNetSensorNetworkInfo> list = new List<IGeoNetSensorNetworkInfo>();

            using (SQLiteConnection connection = GetConnection())
            {
                connection.Open();

                using (SQLiteCommand command = BuildGetNetworkInfosCommand())
                {
                    command.Connection = connection;

                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            IGeoNetSensorNetworkInfo networkInfo = DeserializeNetworkInfo(dataReader[0].ToString());
                            list.Add(networkInfo);
                        }
                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Returns null when no row has the id. NetworkId is the primary key, so the loop sees at
        /// most one row. The id is bound with DbType.String, the same binding
        /// BuildUpsertNetworkInfoCommand uses when writing NetworkId.
        /// </summary>
        public IGeoNetSensorNetworkInfo GetNetworkInfo(Guid networkId)
        {
            CheckInitialized();

            SQLiteCommand command = new SQLiteCommand(
                "SELECT Serialized FROM NetworkInfo WHERE NetworkId = @NetworkId;");

            command.Parameters.Add("@NetworkId", DbType.String);

            IGeoNetSensorNetworkInfo networkInfo = null;

            using (SQLiteConnection connection = GetConnection())
            {
                connection.Open();

                // Wrapping the already built command in using disposes it when the read ends.
                using (command)
                {
                    command.Connection = connection;
                    command.Parameters["@NetworkId"].Value = networkId;

                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            networkInfo = DeserializeNetworkInfo(dataReader[0].ToString());
                        }
                    }
                }
            }

            return networkInfo;
        }



        /// <summary>
        /// Rejects null up front. The rest is one upsert statement run through the base
        /// ExecuteNonQuery, which replaces every column of an existing row or inserts a new one.
        /// </summary>
        public void UpsertNetworkInfo(IGeoNetSensorNetworkInfo networkInfo)
        {
            if (networkInfo == null)
                throw new ArgumentNullException("networkInfo");

            SQLiteCommand command = BuildUpsertNetworkInfoCommand(networkInfo);
            base.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Keyed on NetworkId. The plain columns copy fields from the object so they can be
        /// queried, and Serialized stores the whole object as JSON, which is what the readers
        /// deserialize. Name and SerialNumber are NOT NULL in the table, so a network with either
        /// left null fails the statement with a constraint error. ProjectId relies on the column
        /// that VerifyNetworkInfoTable adds.
        /// </summary>
        private SQLiteCommand BuildUpsertNetworkInfoCommand(IGeoNetSensorNetworkInfo networkInfo)
        {
            SQLiteCommand command = new SQLiteCommand(
                "UPDATE NetworkInfo SET " +
                "ProjectId =    @ProjectId, " +
                "Name =         @Name," +
                "Description  = @Description," +
                "SerialNumber = @SerialNumber," +
                "Connection =   @Connection," +
                "Serialized =   @Serialized " +
                "WHERE NetworkId = @NetworkId; " +
                "INSERT INTO NetworkInfo (NetworkId,ProjectId,Name,Description,SerialNumber,Connection,Serialized ) " +
                "SELECT @NetworkId,@ProjectId,@Name, @Description, @SerialNumber, @Connection, @Serialized " +
                "WHERE changes() == 0;");

            command.Parameters.Add("@NetworkId", DbType.String).Value = networkInfo.NetworkId;
            command.Parameters.Add("@ProjectId", DbType.String).Value = networkInfo.ProjectId;
            command.Parameters.Add("@Name", DbType.String).Value = networkInfo.Name;
            command.Parameters.Add("@Description", DbType.String).Value = networkInfo.Description;
            command.Parameters.Add("@SerialNumber", DbType.String).Value = networkInfo.SerialNumber;
            command.Parameters.Add("@Connection", DbType.String).Value = networkInfo.Connection;
            command.Parameters.Add("@Serialized", DbType.String).Value = JsonConvert.SerializeObject(networkInfo);

            return command;
        }

        /// <summary>
        /// Read-modify-write of one field inside the JSON: loads the network, sets
        /// DownloadSchedule.LastCompletionTime and upserts the whole object back. An unknown
        /// networkId does nothing and raises no error. The read and the write run as separate
        /// statements.
        /// </summary>
        public void UpdateLastPollTime(Guid networkId, DateTime lastPollCompleted)
        {
            IGeoNetSensorNetworkInfo networkInfo = GetNetworkInfo(networkId);

            if (networkInfo != null)
            {
                networkInfo.DownloadSchedule.LastCompletionTime = lastPollCompleted;
                UpsertNetworkInfo(networkInfo);
            }
        }

        /// <summary>
        /// Removes only the NetworkInfo row; sensors, assignments and export rows that refer to the
        /// network stay.
        /// </summary>
        public void DeleteNetworkInfo(Guid networkId)
        {
            SQLiteCommand command = BuildDeleteNetworkInfoCommand();
            command.Parameters["@NetworkId"].Value = networkId;

            base.ExecuteNonQuery(command);
        }


        /// <summary>
        /// The parameter is declared without a value; DeleteNetworkInfo fills it in before
        /// executing.
        /// </summary>
        private SQLiteCommand BuildDeleteNetworkInfoCommand()
        {
            SQLiteCommand command = new SQLiteCommand(
                "DELETE FROM NetworkInfo WHERE NetworkId = @NetworkId;");

            command.Parameters.Add("@NetworkId", DbType.String);
            return command;
        }


        /// <summary>
        /// The CREATE text has no LoggerChannel or SensorChannel; AddChannelIDsToSensorInfo adds
        /// them. BuildUpsertSensorInfoCommand and GetSensorInfosByChannels use both columns, so
        /// they only work on a database where that method has already run.
        /// </summary>
        private void VerifySensorInfoTable()
        {
            string createTableCommand =
                $"CREATE TABLE {"SensorInfo"} (" +
                " SensorInfoId TEXT PRIMARY KEY NOT NULL, " +
                " HostId TEXT NULL," +
                " Name TEXT NULL, " +
                " Description TEXT NULL, " +
                " SerialNumber TEXT NOT NULL, " +
                " Timestamp INTEGER NOT NULL, " +
                " Serialized TEXT NOT NULL)";

            base.VerifyTable("SensorInfo", createTableCommand);
        }

        /// <summary>
        /// Timestamp is selected next to the JSON because GetAllSensorInfos takes the timestamp
        /// from this column.
        /// </summary>
        private SQLiteCommand BuildGetSensorInfosCommand()
        {
            return new SQLiteCommand(
                "SELECT Serialized, Timestamp FROM SensorInfo;");
        }

        /// <summary>
        /// The Timestamp column, written by UpsertSensorInfo as Ticks, overrides whatever the JSON
        /// held. new DateTime(ticks) gives a value with Unspecified kind, unlike the assignment
        /// readers, which mark their ticks as Utc. There is no ORDER BY, so rows come in SQLite's
        /// order; an empty table yields an empty array.
        /// </summary>
        public IGeoNetSensorInfo[] GetAllSensorInfos()
        {
            CheckInitialized();

            List<IGeoNetSensorInfo> list = new List<IGeoNetSensorInfo>();

            using (SQLiteConnection connection = GetConnection())
            {
                connection.Open();

                using (SQLiteCommand command = BuildGetSensorInfosCommand())
                {
                    command.Connection = connection;

                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            GeoNetSensorInfo sensorInfo = JsonConvert.DeserializeObject<GeoNetSensorInfo>(dataReader[0].ToString());
                            sensorInfo.Timestamp = new DateTime(long.Parse(dataReader[1].ToString()));
                            list.Add(sensorInfo);
                        }
                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Returns sensors with an assignment that spans the current instant: Start strictly before
        /// now, and End either 0 or strictly after now. End 0 is the tick count of
        /// DateTime.MinValue, so an assignment saved with a default EndDate counts as open-ended.
        /// With now = 1000 ticks, Start 900 with End 0 matches, but End 1000 does not. The Deleted
        /// flag is not checked and there is no DISTINCT, so a sensor with two current assignments
        /// appears twice.
        /// </summary>
        public IGeoNetSensorInfo[] GetAllAttachedSensorInfos()
        {

            // UtcNow ticks are compared with the stored Start and End, which the readers in this
            // class interpret as UTC ticks.
            long ticks = DateTime.UtcNow.Ticks;

            SQLiteCommand query = new SQLiteCommand("SELECT Serialized FROM SensorInfo JOIN Assignment" +
                " ON SensorInfo.SensorInfoId = Assignment.SensorId " +
                " WHERE Assignment.Start < @UtcNowTicks AND (Assignment.End = 0 OR Assignment.End > @UtcNowTicks)");

            query.Parameters.Add("@UtcNowTicks", DbType.Int64).Value = ticks;

            return ExecuteQuery(query, HandleSensorInfoSerializedRow).ToArray();


        }

        /// <summary>
        /// Returns null when no row matches. Unlike GetAllSensorInfos, Timestamp here is whatever
        /// the JSON holds, not the Timestamp column. Description is selected but not read.
        /// </summary>
        public IGeoNetSensorInfo GetSensorInfo(Guid sensorId)
        {
            CheckInitialized();

            SQLiteCommand command = new SQLiteCommand(
                "SELECT Serialized, Description FROM SensorInfo where SensorInfoId = @SensorInfoId;");

            command.Parameters.Add("@SensorInfoId", DbType.String);

            IGeoNetSensorInfo sensorInfo = null;

            using (SQLiteConnection connection = GetConnection())
            {
                connection.Open();

                using (command)
                {
                    command.Connection = connection;
                    command.Parameters["@SensorInfoId"].Value = sensorId;

                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            sensorInfo = JsonConvert.DeserializeObject<GeoNetSensorInfo>(dataReader[0].ToString());
                        }
                    }
                }
            }

            return sensorInfo;
        }

        /// <summary>
        /// Returns sensors of the host that have at least one row in Assignment, deleted or not,
        /// and no export row for that host yet. DISTINCT collapses the repeats the join produces
        /// when a sensor has several assignments. A sensor with no assignment at all is never
        /// returned, and an empty list means nothing is left to add.
        /// </summary>
        public List<IGeoNetSensorInfo> GetSensorsToAddToExport(Guid nodeId)
        {
            SQLiteCommand query = new SQLiteCommand("SELECT DISTINCT SensorInfo.sensorinfoid, Serialized " +
                                                    "FROM SensorInfo " +
                                                    "JOIN Assignment on  Assignment.SensorId = SensorInfo.SensorInfoId " +
                                                    "WHERE SensorInfo.hostid = @hostId " +
                                                    "AND SensorInfo.sensorinfoid NOT IN " +
                                                    "(SELECT sensorid FROM sensorexport where hostid = @hostId)");

            query.Parameters.Add("@hostId", DbType.String);
            query.Parameters["@hostId"].Value = nodeId;

            return ExecuteQuery(query, HandleSensorInfoSerializedRow);
        }

        /// <summary>
        /// Returns sensors of the host with a non-deleted assignment, sorted by name. Without
        /// DISTINCT, a sensor with two live assignments comes back twice; UpsertSensorCollection
        /// filters this list and tolerates such repeats.
        /// </summary>
        public List<IGeoNetSensorInfo> GetSensorInfoForNode(Guid nodeId)
        {
            SQLiteCommand query = new SQLiteCommand("SELECT Serialized FROM SensorInfo " +
                                                    "JOIN Assignment on  Assignment.SensorId = SensorInfo.SensorInfoId " +
                                                    "WHERE SensorInfo.HostId = @hostId " +
                                                    "AND Assignment.Deleted = 0 ORDER BY SensorInfo.Name;");

            query.Parameters.Add("@hostId", DbType.String);
            query.Parameters["@hostId"].Value = nodeId;

            return ExecuteQuery(query, HandleSensorInfoSerializedRow);
        }

        /// <summary>
        /// Reads the column by name, so it works for any query that selects Serialized; Timestamp
        /// comes from the JSON.
        /// </summary>
        public IGeoNetSensorInfo HandleSensorInfoSerializedRow(SQLiteDataReader reader)
        {
            return JsonConvert.DeserializeObject<GeoNetSensorInfo>(reader["Serialized"].ToString());
        }

        private SQLiteCommand BuildUpsertSensorExportCommand()
        {
            SQLiteCommand command = new SQLiteCommand(
                "UPDATE SensorExport SET" +
                " HostId = @HostId," +
                " SensorId = @SensorId," +
                " NetworkId = @NetworkId," +
                " Id = @Id," +
                " SequenceNumber = @SequenceNumber" +
                " WHERE Id = @Id;" +
                " INSERT INTO SensorExport (" +
                " HostId, " +
                " SensorId, " +
                " NetworkId, " +
                " Id, " +
                " SequenceNumber ) " +
                " SELECT " +
                " @HostId, " +
                " @SensorId, " +
                " @NetworkId, " +
                " @Id, " +
                " @SequenceNumber " +
                " WHERE changes() == 0;");

            command.Parameters.Add("@HostId", DbType.String);
            command.Parameters.Add("@SensorId", DbType.String);
            command.Parameters.Add("@NetworkId", DbType.String);
            command.Parameters.Add("@Id", DbType.String);
            command.Parameters.Add("@SequenceNumber", DbType.String);

            return command;
        }

        /// <summary>
        /// Keyed on SensorId rather than Id, so every export row of that sensor gets the new
        /// number. Setting SensorId to itself changes nothing.
        /// </summary>
        private SQLiteCommand BuildUpdateSensorExportSequenceNumberCommand()
        {
            SQLiteCommand command = new SQLiteCommand(
                "UPDATE SensorExport SET" +
                " SensorId = @SensorId," +
                " SequenceNumber = @SequenceNumber " +
                " WHERE SensorId = @SensorId;");

            command.Parameters.Add("@SensorId", DbType.String);
            command.Parameters.Add("@SequenceNumber", DbType.String);
            return command;
        }

        /// <summary>
        /// Keyed on SensorInfoId, with Timestamp and both channel values bound as Int64. The
        /// statement names LoggerChannel and SensorChannel, so it fails on a SensorInfo table to
        /// which AddChannelIDsToSensorInfo has not yet added those columns.
        /// </summary>
        private SQLiteCommand BuildUpsertSensorInfoCommand()
        {
            SQLiteCommand command = new SQLiteCommand(
                "UPDATE SensorInfo SET" +
                " HostId =        @HostId," +
                " Name =          @Name," +
                " Description =   @Description," +
                " SerialNumber =  @SerialNumber," +
                " Timestamp =    @Timestamp," +
                " LoggerChannel =    @LoggerChannel," +
                " SensorChannel =    @SensorChannel," +
                " Serialized =    @Serialized" +
                " WHERE SensorInfoId = @SensorInfoId;" +
                " INSERT INTO SensorInfo (" +
                " SensorInfoId, " +
                " HostId, " +
                " Name, " +
                " Description, " +
                " SerialNumber, " +
                " Timestamp, " +
                " LoggerChannel, " +
                " SensorChannel, " +
                " Serialized) " +
                " SELECT " +
                " @SensorInfoId, " +
                " @HostId, " +
                " @Name, " +
                " @Description, " +
                " @SerialNumber, " +
                " @Timestamp, " +
                " @LoggerChannel, " +
                " @SensorChannel, " +
                " @Serialized" +
                " WHERE changes() == 0;");

            command.Parameters.Add("@SensorInfoId", DbType.String);
            command.Parameters.Add("@HostId", DbType.String);
            command.Parameters.Add("@Name", DbType.String);
            command.Parameters.Add("@Description", DbType.String);
            command.Parameters.Add("@SerialNumber", DbType.String);
            command.Parameters.Add("@Timestamp", DbType.Int64);
            command.Parameters.Add("@LoggerChannel", DbType.Int64);
            command.Parameters.Add("@SensorChannel", DbType.Int64);
            command.Parameters.Add("@Serialized", DbType.String);

            return command;
        }
        /// <summary>
        /// Removes the chart links of every assignment of the sensor. The subquery finds them
        /// through Assignment, so this has to run while those Assignment rows still exist.
        /// </summary>
        private SQLiteCommand BuildDeleteAssignmentChartsCmd(Guid sensorId)
        {
            var deleteAssignmentCharts = new SQLiteCommand(
           "DELETE FROM AssignmentChart WHERE AssignmentId IN (SELECT Id FROM Assignment WHERE SensorId = @SensorId);");
            deleteAssignmentCharts.Parameters.Add("@SensorId", DbType.String).Value = sensorId;
            return deleteAssignmentCharts;
        }

        /// <summary>
        /// Removes the sensor, its chart links and its assignments through the base ExecuteNonQuery
        /// overload that takes a list. The links command comes before the Assignment delete because
        /// its subquery needs those rows. Chart rows stay even when left without links, and
        /// SensorExport rows stay until CleanupDB removes orphans on the next Initialize.
        /// </summary>
        public void DeleteSensorInfo(Guid sensorInfoId)
        {
            SQLiteCommand deleteSensorInfo = new SQLiteCommand(
                "DELETE FROM SensorInfo WHERE SensorInfoId = @SensorId;");

            deleteSensorInfo.Parameters.Add("@SensorId", DbType.String).Value = sensorInfoId;
            var deleteAssignmentCharts = BuildDeleteAssignmentChartsCmd(sensorInfoId);

            var deleteAssignmentCmd = new SQLiteCommand(
                "DELETE FROM Assignment WHERE SensorId = @SensorId;");

            deleteAssignmentCmd.Parameters.Add("@SensorId", DbType.String).Value = sensorInfoId;

            List<SQLiteCommand> commands = new List<SQLiteCommand>() { deleteSensorInfo, deleteAssignmentCharts, deleteAssignmentCmd };

            base.ExecuteNonQuery(null, commands);
        }

        /// <summary>
        /// A null sensorInfo throws NullReferenceException at the first property read. The plain
        /// columns copy the fields used for filtering, while Serialized holds the whole object.
        /// Timestamp is stored as Ticks, which GetAllSensorInfos reads back.
        /// </summary>
        public void UpsertSensorInfo(IGeoNetSensorInfo sensorInfo)
        {
            SQLiteCommand command = BuildUpsertSensorInfoCommand();

            command.Parameters["@SensorInfoId"].Value = sensorInfo.SensorInfoId;
            command.Parameters["@HostId"].Value = sensorInfo.ParentHostId;
            command.Parameters["@Name"].Value = sensorInfo.Name;
            command.Parameters["@Description"].Value = sensorInfo.Description;
            command.Parameters["@SerialNumber"].Value = sensorInfo.SerialNumber;
            command.Parameters["@Timestamp"].Value = sensorInfo.Timestamp.Ticks;
            command.Parameters["@LoggerChannel"].Value = sensorInfo.LoggerChannel;
            command.Parameters["@SensorChannel"].Value = sensorInfo.SensorChannel;
            command.Parameters["@Serialized"].Value = JsonConvert.SerializeObject(sensorInfo);

            base.ExecuteNonQuery(command);
        }


        /// <summary>
        /// Inserts a new export row, or overwrites the one with the same Id.
        /// </summary>
        public void UpsertSensorExport(SensorExport sensorExport)
        {
            SQLiteCommand command = BuildUpsertSensorExportCommand();
            command.Parameters["@Id"].Value = sensorExport.Id;
            command.Parameters["@SensorId"].Value = sensorExport.SensorId;
            command.Parameters["@HostId"].Value = sensorExport.HostId;
            command.Parameters["@NetworkId"].Value = sensorExport.NetworkId;
            command.Parameters["@SequenceNumber"].Value = sensorExport.SequenceNumber;

            base.ExecuteNonQuery(command);
        }

        /// <summary>
        /// The id is compared as text with SensorId, so it has to be in the same text form the
        /// sensor's Guid had when the export row was written.
        /// </summary>
        public void UpdateSensorExportSequenceNumber(string id, int sequenceNumber)
        {
            SQLiteCommand command = BuildUpdateSensorExportSequenceNumberCommand();
            command.Parameters["@SensorId"].Value = id;
            command.Parameters["@SequenceNumber"].Value = sequenceNumber;

            base.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Each assignment gets an AUTOINCREMENT integer Id, which AssignmentChart refers to;
        /// UpsertAssignment finds rows by SensorKey, not by Id. Start and End hold DateTime ticks,
        /// and GetAllAttachedSensorInfos reads End 0 as open-ended. Readers parse both with
        /// long.Parse, so writers always store a number there. CurrentlyAttached is read back with
        /// bool.Parse in some readers and Convert.ToBoolean in others.
        /// </summary>
        public void CreateAssignmentTable()
        {
            string createTableCommand =
                $"CREATE TABLE {"Assignment"} (" +
                " Id INTEGER PRIMARY KEY AUTOINCREMENT , " +
                " Deleted INTEGER NOT NULL, " +
                " SensorId TEXT NOT NULL," +
                " HostId TEXT NOT NULL, " +
                " SensorKey TEXT NOT NULL, " +
                " Start INTEGER NULL, " +
                " End INTEGER NULL, " +
                " CurrentlyAttached BOOLEAN NOT NULL " +
                ")";

            base.VerifyTable("Assignment", createTableCommand);
        }

        /// <summary>
        /// The CREATE text lists only Id, HostId, Chart and ChartName. UpsertChart and
        /// HandleChartRow also use ChartType, MemsAxis and Visible, so those columns must exist
        /// before either runs. Chart holds the chart number that the assignment queries sort on.
        /// </summary>
        public void CreateChartTable()
        {
            string createTableCommand =
                $"CREATE TABLE {"Chart"} (" +
                " Id TEXT PRIMARY KEY," +
                " HostId TEXT NOT NULL," +
                " Chart INTEGER NOT NULL," +
                " ChartName TEXT" +
                ")";

            base.VerifyTable("Chart", createTableCommand);
        }

        /// <summary>
        /// Each row places a sensor of a host into a network's export, with SequenceNumber giving
        /// its position. GetSensorsForExportByNetwork sorts on that number and GetMaxSequenceNumber
        /// reads its highest value.
        /// </summary>
        public void CreateSensorExportTable()
        {
            string createTableCommand =
                $"CREATE TABLE {"SensorExport"} (" +
                " Id TEXT PRIMARY KEY," +
                " SensorId TEXT NOT NULL," +
                " HostId TEXT NOT NULL," +
                " NetworkId TEXT NOT NULL," +
                " SequenceNumber INTEGER NOT NULL" +
                ")";

            base.VerifyTable("SensorExport", createTableCommand);
        }

        /// <summary>
        /// Tells whether the AssignmentInfo table, which LegacyGetAssignmentInfos and
        /// UpsertSeriesAssignmentInfo use, is present in this database.
        /// </summary>
        public bool AssignmentInfoExists()
        {
            return DatabaseObjectExists("AssignmentInfo");
        }

        /// <summary>
        /// Link table between assignments and charts: AssignmentId is the integer Assignment.Id and
        /// ChartId is the text Chart.Id. An assignment can appear on several charts, and a chart
        /// can show several assignments.
        /// </summary>
        public void CreateAssignmentChartTable()
        {
            string createTableCommand =
                $"CREATE TABLE {"AssignmentChart"} (" +
                " Id TEXT PRIMARY KEY ," +
                " AssignmentId INTEGER NOT NULL," +
                " ChartId TEXT NOT NULL" +
                ")";

            base.VerifyTable("AssignmentChart", createTableCommand);
        }

        /// <summary>
        /// Joins each assignment to its charts through AssignmentChart, so an assignment appears
        /// once per linked chart and not at all without one. HostId comes from Chart here, while
        /// the node and sensor variants read it from Assignment. Rows sort by chart number, then by
        /// assignment Id.
        /// </summary>
        private SQLiteCommand BuildGetSeriesAssignmentInfoCommand()
        {
            return new SQLiteCommand(
                "SELECT A.Id, CurrentlyAttached, SensorId, C.HostId, SensorKey, Chart, ChartName, Start, End " +
                " FROM Assignment A " +
                " JOIN AssignmentChart AC ON A.Id = AC.AssignmentId " +
                " JOIN Chart C ON AC.ChartId = C.Id " +
                " WHERE Deleted = 0 ORDER BY Chart, A.Id;");
        }

        private SQLiteCommand BuildGetNodeSeriesAssignmentInfoCommand()
        {
            SQLiteCommand command = new SQLiteCommand(
                "SELECT A.Id, CurrentlyAttached, SensorId, A.HostId, SensorKey, Chart, ChartName, Start, End " +
                " FROM Assignment A " +
                " JOIN AssignmentChart AC ON A.Id = AC.AssignmentId " +
                " JOIN Chart C ON AC.ChartId = C.Id " +
                " WHERE Deleted = 0 AND A.HostId = @HostId " +
                " ORDER BY Chart, A.Id;");

            command.Parameters.Add("@HostId", DbType.String);
            return command;
        }

        private SQLiteCommand BuildGetSensorSeriesAssignmentInfoCommand()
        {
            SQLiteCommand command = new SQLiteCommand(
                "SELECT A.Id, CurrentlyAttached, SensorId, A.HostId, SensorKey, Chart, ChartName, Start, End " +
                " FROM Assignment A " +
                " JOIN AssignmentChart AC ON A.Id = AC.AssignmentId " +
                " JOIN Chart C ON AC.ChartId = C.Id " +
                " WHERE Deleted = 0 AND A.SensorId = @SensorId " +
                " ORDER BY Chart, A.Id;");

            command.Parameters.Add("@SensorId", DbType.String);
            return command;
        }

        /// <summary>
        /// Reads the AssignmentInfo table, which holds the chart number and name in each row
        /// instead of linking through AssignmentChart. Each column is parsed from its text form, so
        /// a NULL in any parsed column throws. Start and End are ticks marked as UTC.
        /// </summary>
        public IGeoNetSeriesAssignmentInfo[] LegacyGetAssignmentInfos()
        {
            CheckInitialized();

            List<IGeoNetSeriesAssignmentInfo> list = new List<IGeoNetSeriesAssignmentInfo>();

            using (SQLiteConnection connection = GetConnection())
            {
                connection.Open();

                using (SQLiteCommand command = new SQLiteCommand(
                    "SELECT Id, CurrentlyAttached, SensorId, HostId, SensorKey, Chart, ChartName, Start, End FROM AssignmentInfo ORDER BY Id;"))
                {
                    command.Connection = connection;

                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            GeoNetSeriesAssignmentInfo assignmentInfo = new GeoNetSeriesAssignmentInfo();
                            assignmentInfo.Id = int.Parse(dataReader[0].ToString());
                            assignmentInfo.CurrentlyAttached = bool.Parse(dataReader[1].ToString());
                            assignmentInfo.SensorId = Guid.Parse(dataReader[2].ToString());
                            assignmentInfo.NodeId = Guid.Parse(dataReader[3].ToString());
                            assignmentInfo.SensorKey = dataReader[4].ToString();
                            assignmentInfo.Chart = uint.Parse(dataReader[5].ToString());
                            assignmentInfo.ChartName = dataReader[6].ToString();
                            assignmentInfo.StartDate = new DateTime(long.Parse(dataReader[7].ToString()), DateTimeKind.Utc);
                            assignmentInfo.EndDate = new DateTime(long.Parse(dataReader[8].ToString()), DateTimeKind.Utc);
                            list.Add(assignmentInfo);
                        }
                    }
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Returns one entry per assignment-chart link of non-deleted assignments, in the order the
        /// builder's query sets. CurrentlyAttached goes through bool.Parse, which accepts only the
        /// words True and False, ignoring case and surrounding white space. Chart must be a
        /// non-negative number for uint.Parse.
        /// </summary>
        public IGeoNetSeriesAssignmentInfo[] GetAllSeriesAssignmentInfos()
        {
            CheckInitialized();

            List<IGeoNetSeriesAssignmentInfo> list = new List<IGeoNetSeriesAssignmentInfo>();

            using (SQLiteConnection connection = GetConnection())
            {
                connection.Open();

                using (SQLiteCommand command = BuildGetSeriesAssignmentInfoCommand())
                {
                    command.Connection = connection;

                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            var assignmentInfo = new GeoNetSeriesAssignmentInfo();
                            assignmentInfo.Id = int.Parse(dataReader[0].ToString());
                            assignmentInfo.CurrentlyAttached = bool.Parse(dataReader[1].ToString());
                            assignmentInfo.SensorId = Guid.Parse(dataReader[2].ToString());
                            assignmentInfo.NodeId = Guid.Parse(dataReader[3].ToString());
                            assignmentInfo.SensorKey = dataReader[4].ToString();
                            assignmentInfo.Chart = uint.Parse(dataReader[5].ToString());
                            assignmentInfo.ChartName = dataReader[6].ToString();
                            assignmentInfo.StartDate = new DateTime(long.Parse(dataReader[7].ToString()), DateTimeKind.Utc);
                            assignmentInfo.EndDate = new DateTime(long.Parse(dataReader[8].ToString()), DateTimeKind.Utc);
                            list.Add(assignmentInfo);
                        }
                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Applies the same row mapping as GetAllSeriesAssignmentInfos, but only to one host's
        /// assignments.
        /// </summary>
        public IGeoNetSeriesAssignmentInfo[] GetNodeSeriesAssignmentInfos(Guid nodeId)
        {
            CheckInitialized();

            List<IGeoNetSeriesAssignmentInfo> list = new List<IGeoNetSeriesAssignmentInfo>();

            using (SQLiteConnection connection = GetConnection())
            {
                connection.Open();

                using (SQLiteCommand command = BuildGetNodeSeriesAssignmentInfoCommand())
                {
                    command.Parameters["@HostId"].Value = nodeId;
                    command.Connection = connection;

                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            var assignmentInfo = new GeoNetSeriesAssignmentInfo();
                            assignmentInfo.Id = int.Parse(dataReader[0].ToString());
                            // The value is converted whether the reader returns a bool or a
                            // number, unlike the bool.Parse used in GetAllSeriesAssignmentInfos.
                            assignmentInfo.CurrentlyAttached = Convert.ToBoolean(dataReader[1]);
                            assignmentInfo.SensorId = Guid.Parse(dataReader[2].ToString());
                            assignmentInfo.NodeId = Guid.Parse(dataReader[3].ToString());
                            assignmentInfo.SensorKey = dataReader[4].ToString();
                            assignmentInfo.Chart = uint.Parse(dataReader[5].ToString());
                            assignmentInfo.ChartName = dataReader[6].ToString();
                            assignmentInfo.StartDate = new DateTime(long.Parse(dataReader[7].ToString()), DateTimeKind.Utc);
                            assignmentInfo.EndDate = new DateTime(long.Parse(dataReader[8].ToString()), DateTimeKind.Utc);
                            list.Add(assignmentInfo);
                        }
                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Returns one sensor's non-deleted assignments, one entry per chart link. A sensor with no
        /// chart links gives an empty array even when it has assignments; GetAssignmentsForSensor
        /// would still return those assignments.
        /// </summary>
        public IGeoNetSeriesAssignmentInfo[] GetSensorSeriesAssignmentInfos(Guid sensorId)
        {
            CheckInitialized();

            List<IGeoNetSeriesAssignmentInfo> list = new List<IGeoNetSeriesAssignmentInfo>();

            using (SQLiteConnection connection = GetConnection())
            {
                connection.Open();

                using (SQLiteCommand command = BuildGetSensorSeriesAssignmentInfoCommand())
                {
                    command.Parameters["@SensorId"].Value = sensorId;
                    command.Connection = connection;

                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            var assignmentInfo = new GeoNetSeriesAssignmentInfo();
                            assignmentInfo.Id = int.Parse(dataReader[0].ToString());
                            assignmentInfo.CurrentlyAttached = Convert.ToBoolean(dataReader[1]);
                            assignmentInfo.SensorId = Guid.Parse(dataReader[2].ToString());
                            assignmentInfo.NodeId = Guid.Parse(dataReader[3].ToString());
                            assignmentInfo.SensorKey = dataReader[4].ToString();
                            assignmentInfo.Chart = uint.Parse(dataReader[5].ToString());
                            assignmentInfo.ChartName = dataReader[6].ToString();
                            assignmentInfo.StartDate = new DateTime(long.Parse(dataReader[7].ToString()), DateTimeKind.Utc);
                            assignmentInfo.EndDate = new DateTime(long.Parse(dataReader[8].ToString()), DateTimeKind.Utc);
                            list.Add(assignmentInfo);
                        }
                    }
                }
            }

            return list.ToArray();
        }

        /// <summary>
        /// Maps a SELECT * row of Assignment by column name. Deleted stays an int, and Start and
        /// End become UTC DateTimes, with End 0 giving DateTime.MinValue.
        /// </summary>
        private Assignment HandleAssignmentRow(SQLiteDataReader reader)
        {
            return new Assignment()
            {
                Id = int.Parse(reader["Id"].ToString()),
                Deleted = int.Parse(reader["Deleted"].ToString()),
                SensorId = Guid.Parse(reader["SensorId"].ToString()),
                NodeId = Guid.Parse(reader["HostId"].ToString()),
                SensorKey = reader["SensorKey"].ToString(),
                StartDate = new DateTime(long.Parse(reader["Start"].ToString()), DateTimeKind.Utc),
                EndDate = new DateTime(long.Parse(reader["End"].ToString()), DateTimeKind.Utc),
                CurrentlyAttached = bool.Parse(reader["CurrentlyAttached"].ToString()),
            };
        }

        /// <summary>
        /// Returns every assignment row, deleted ones included, ordered by Id.
        /// </summary>
        public List<Assignment> GetAllAssignments()
        {
            var command = new SQLiteCommand("SELECT * FROM Assignment ORDER BY Id");
            return ExecuteQuery(command, HandleAssignmentRow);
        }
        /// <summary>
        /// Returns the first assignment found for the sensor, with no ORDER BY to decide which one
        /// when there are several. When none exists it returns a new Assignment instead of null, so
        /// callers have to recognise the empty case by its default values. sensorId is a string
        /// compared as text with the stored SensorId.
        /// </summary>
        public Assignment GetAssignment(string sensorId)
        {
            var command = new SQLiteCommand("SELECT * FROM Assignment WHERE SensorId = @SensorId");
            command.Parameters.Add("@SensorId", DbType.String).Value = sensorId;
            var assignments = ExecuteQuery(command, HandleAssignmentRow);
            if (assignments.Count > 0)
                return assignments[0];
            else
                return new Assignment();
        }

        /// <summary>
        /// Both ids are parsed with Guid.Parse, so each stored link must hold valid Guid text.
        /// </summary>
        private AssignmentChart HandleAssignmentChartRow(SQLiteDataReader reader)
        {
            return new AssignmentChart()
            {
                Id = Guid.Parse(reader["Id"].ToString()),
                AssignmentId = int.Parse(reader["AssignmentId"].ToString()),
                ChartId = Guid.Parse(reader["ChartId"].ToString()),
            };
        }

        /// <summary>
        /// With no chartId, every link row is returned; otherwise only the links of that chart. The
        /// trailing space in the base query keeps the appended WHERE clause apart from the table
        /// name. The id itself goes in as a parameter, not as text in the SQL.
        /// </summary>
        public List<AssignmentChart> GetAllAssignmentCharts(Guid? chartId = null)
        {
            var query = "SELECT * FROM AssignmentChart ";
            if (chartId != null)
                query += "WHERE ChartId = @ChartId";
            var command = new SQLiteCommand(query);
            if (chartId != null)
                command.Parameters.Add("@ChartId", DbType.String).Value = chartId;
            return ExecuteQuery(command, HandleAssignmentChartRow);
        }

        /// <summary>
        /// Visible is parsed with bool.Parse, so the stored value must read as True or False. A
        /// NULL ChartType or MemsAxis comes back as an empty string, because the reader's DBNull
        /// converts to one.
        /// </summary>
        private ChartInfo HandleChartRow(SQLiteDataReader reader)
        {
            return new ChartInfo()
            {
                Id = Guid.Parse(reader["Id"].ToString()),
                Chart = uint.Parse(reader["Chart"].ToString()),
                ChartName = reader["ChartName"].ToString(),
                NodeId = Guid.Parse(reader["HostId"].ToString()),
                ChartType = reader["ChartType"].ToString(),
                MemsAxis = reader["MemsAxis"].ToString(),
                Visible = bool.Parse(reader["Visible"].ToString())
            };
        }
        /// <summary>
        /// Returns all charts of all hosts, in SQLite's row order.
        /// </summary>
        public List<ChartInfo> GetAllCharts()
        {
            var command = new SQLiteCommand("SELECT * FROM Chart");
            return ExecuteQuery(command, HandleChartRow);
        }
        /// <summary>
        /// Upsert for the AssignmentInfo table, keyed on host, chart number and sensor together. A
        /// new row always gets Deleted 0, and an update leaves Deleted as it was. The parameters
        /// are declared with types only.
        /// </summary>
        private SQLiteCommand BuildUpsertSeriesAssignmentInfoCommand()
        {
            SQLiteCommand command = new SQLiteCommand(
                "UPDATE AssignmentInfo SET" +
                " CurrentlyAttached =        @CurrentlyAttached," +
                " SensorId =          @SensorId," +
                " HostId =   @HostId," +
                " SensorKey =  @SensorKey," +
                " Chart =    @Chart," +
                " ChartName = @ChartName," +
                " Start =    @Start," +
                " End =    @End" +
                " WHERE HostId = @HostId AND Chart = @Chart AND SensorId = @SensorId;" +
                " INSERT INTO AssignmentInfo (" +
                " CurrentlyAttached, " +
                " Deleted, " +
                " SensorId, " +
                " HostId, " +
                " SensorKey, " +
                " Chart, ChartName, Start, End) " +
                " SELECT " +
                " @CurrentlyAttached, " +
                " 0, " +
                " @SensorId, " +
                " @HostId, " +
                " @SensorKey, " +
                " @Chart, " +
                " @ChartName, " +
                " @Start, " +
                " @End " +
                " WHERE changes() == 0;");

            command.Parameters.Add("@CurrentlyAttached", DbType.Boolean);
            command.Parameters.Add("@SensorId", DbType.String);
            command.Parameters.Add("@HostId", DbType.String);
            command.Parameters.Add("@SensorKey", DbType.String);
            command.Parameters.Add("@Chart", DbType.Int32);
            command.Parameters.Add("@ChartName", DbType.String);
            command.Parameters.Add("@Start", DbType.Int64);
            command.Parameters.Add("@End", DbType.Int64);

            return command;
        }

        /// <summary>
        /// Keyed on SensorKey, so SensorKey acts as the identity of an assignment. An upsert with
        /// an existing key overwrites that row, including its SensorId and HostId. The Id column is
        /// never written, which leaves it to AUTOINCREMENT on insert.
        /// </summary>
        private string BuildUpsertAssignmentSql()
        {
            return "UPDATE Assignment SET" +
                " Deleted =   @Deleted, " +
                " SensorId =  @SensorId," +
                " HostId =    @HostId," +
                " SensorKey = @SensorKey," +
                " Start =     @Start," +
                " End =       @End, " +
                " CurrentlyAttached = @CurrentlyAttached " +
                " WHERE SensorKey = @SensorKey;" +
                " INSERT INTO Assignment (" +
                " Deleted, " +
                " SensorId, " +
                " HostId, " +
                " SensorKey, " +
                " Start, End, " +
                " CurrentlyAttached" +
                " ) " +
                " SELECT " +
                " @Deleted, " +
                " @SensorId, " +
                " @HostId, " +
                " @SensorKey, " +
                " @Start, " +
                " @End, " +
                " @CurrentlyAttached " +
                " WHERE changes() == 0;";
        }

        private string BuildUpsertAssignmentChartSql()
        {
            return "UPDATE AssignmentChart SET" +
                " AssignmentId =  @AssignmentId," +
                " ChartId =    @ChartId " +
                " WHERE @Id = Id;" +
                " INSERT INTO AssignmentChart (" +
                " Id, " +
                " AssignmentId, " +
                " ChartId " +
                " ) " +
                " SELECT " +
                " @Id, " +
                " @AssignmentId, " +
                " @ChartId " +
                " WHERE changes() == 0;";
        }

        /// <summary>
        /// Keyed on the chart's Id. ChartType, MemsAxis and Visible are written too, so those
        /// columns must be present.
        /// </summary>
        private string BuildUpsertChartSql()
        {
            return "UPDATE Chart SET " +
                " HostId =  @HostId, " +
                " Chart =    @Chart, " +
                " ChartName =  @ChartName, " +
                " ChartType = @ChartType, " +
                " MemsAxis = @MemsAxis, " +
                " Visible = @Visible " +
                " WHERE @Id = Id;" +
                " INSERT INTO Chart (" +
                " Id, " +
                " HostId, " +
                " Chart, " +
                " ChartName, " +
                " ChartType, " +
                " MemsAxis, " +
                " Visible " +
                " ) " +
                " SELECT " +
                " @Id, " +
                " @HostId, " +
                " @Chart, " +
                " @ChartName, " +
                " @ChartType, " +
                " @MemsAxis, " +
                " @Visible " +
                " WHERE changes() == 0;";
        }

        /// <summary>
        /// Keyed on the collection Id; Serialized carries the whole collection, which is what the
        /// readers deserialize.
        /// </summary>
        private string BuildUpsertSensorCollection()
        {
            return "UPDATE SensorCollection SET" +
                " NodeId = @NodeId," +
                " Name =  @Name," +
                " Type =  @Type," +
                " Serialized =  @Serialized" +
                " WHERE @Id = Id; " +
                " INSERT INTO SensorCollection (" +
                " Id, " +
                " NodeId, " +
                " Name, " +
                " Type, " +
                " Serialized" +
                " ) " +
                " SELECT " +
                " @Id, " +
                " @NodeId, " +
                " @Name, " +
                " @Type, " +
                " @Serialized" +
                " WHERE changes() == 0;";
        }


        /// <summary>
        /// Clears a host's chart setup in one list run: first the links of its assignments, which
        /// the subquery finds through Assignment, then the assignments, then every chart of the
        /// host. Swapping the first two would leave the links behind, because the subquery would
        /// then find no assignments.
        /// </summary>
        public void DeleteNodeAssignments(Guid nodeId)
        {
            var deleteAssignmentCharts = new SQLiteCommand(
                "DELETE FROM AssignmentChart WHERE AssignmentId IN (SELECT Id FROM Assignment WHERE HostId = @HostId);");
            deleteAssignmentCharts.Parameters.Add("@HostId", DbType.String).Value = nodeId;

            var deleteAssignmentCmd = new SQLiteCommand(
                "DELETE FROM Assignment WHERE HostId = @HostId;");
            deleteAssignmentCmd.Parameters.Add("@HostId", DbType.String).Value = nodeId;

            var deleteChartsCmd = new SQLiteCommand(
            "DELETE FROM Chart WHERE HostId = @HostId;");
            deleteChartsCmd.Parameters.Add("@HostId", DbType.String).Value = nodeId;

            var commands = new List<SQLiteCommand> { deleteAssignmentCharts, deleteAssignmentCmd, deleteChartsCmd };

            base.ExecuteNonQuery(null, commands);
        }

        /// <summary>
        /// Overwrites Start on every assignment of the host, deleted ones included. The ticks are
        /// stored as given and readers label them UTC, so startDate should already be a UTC time.
        /// </summary>
        public void UpdateAllStartDatesByHostId(Guid nodeId, DateTime startDate)
        {
            var command = new SQLiteCommand(
                "UPDATE Assignment SET Start = @Start WHERE HostId = @HostId;");
            command.Parameters.Add("@HostId", DbType.String).Value = nodeId;
            command.Parameters.Add("@Start", DbType.Int64).Value = startDate.Ticks;
            base.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Writes to the AssignmentInfo table inside its own connection and transaction, which is
        /// committed after the single statement.
        /// </summary>
        public void UpsertSeriesAssignmentInfo(IGeoNetSeriesAssignmentInfo seriesAssignmentInfo)
        {
            if (seriesAssignmentInfo == null)
                throw new ArgumentNullException("seriesAssignmentInfo");

            base.CheckInitialized();

            using (SQLiteConnection connection = GetConnection())
            {
                connection.Open();

                SQLiteCommand command = BuildUpsertSeriesAssignmentInfoCommand();
                command.Connection = connection;

                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    command.Parameters.Add("@CurrentlyAttached", DbType.Boolean).Value = seriesAssignmentInfo.CurrentlyAttached;
                    command.Parameters.Add("@SensorId", DbType.String).Value = seriesAssignmentInfo.SensorId;
                    command.Parameters.Add("@HostId", DbType.String).Value = seriesAssignmentInfo.NodeId;
                    command.Parameters.Add("@SensorKey", DbType.String).Value = seriesAssignmentInfo.SensorKey;
                    command.Parameters.Add("@Chart", DbType.Int32).Value = seriesAssignmentInfo.Chart;
                    command.Parameters.Add("@ChartName", DbType.String).Value = seriesAssignmentInfo.ChartName;
                    command.Parameters.Add("@Start", DbType.Int64).Value = seriesAssignmentInfo.StartDate.Ticks;
                    command.Parameters.Add("@End", DbType.Int64).Value = seriesAssignmentInfo.EndDate.Ticks;

                    command.ExecuteNonQuery();
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Upserts by SensorKey, then looks the row up again by SensorKey to return its Id, since
        /// the Assignment object's own Id isn't written. For a new key the UPDATE touches nothing,
        /// the INSERT takes the next AUTOINCREMENT Id (say 7), and the SELECT returns 7. For an
        /// existing key it returns that row's Id, and FirstOrDefault gives 0 if no row is found.
        /// The two statements run separately.
        /// </summary>
        public int UpsertAssignment(Assignment assignment)
        {
            var command = new SQLiteCommand(BuildUpsertAssignmentSql());
            command.Parameters.Add("@Deleted", DbType.Int32).Value = assignment.Deleted;
            command.Parameters.Add("@SensorId", DbType.String).Value = assignment.SensorId;
            command.Parameters.Add("@HostId", DbType.String).Value = assignment.NodeId;
            command.Parameters.Add("@SensorKey", DbType.String).Value = assignment.SensorKey;
            command.Parameters.Add("@Start", DbType.Int64).Value = assignment.StartDate.Ticks;
            command.Parameters.Add("@End", DbType.Int64).Value = assignment.EndDate.Ticks;
            command.Parameters.Add("@CurrentlyAttached", DbType.Boolean).Value = assignment.CurrentlyAttached;

            base.ExecuteNonQuery(command);
            command = new SQLiteCommand("SELECT id FROM Assignment WHERE SensorKey = @SensorKey;");
            command.Parameters.Add("@SensorKey", DbType.String).Value = assignment.SensorKey;
            return ExecuteQuery(command, (reader) => int.Parse(reader["id"].ToString())).FirstOrDefault();
        }

        /// <summary>
        /// Keyed on the link's Id. AssignmentId is bound as a string, but the INTEGER affinity of
        /// the column stores it as a number, so the joins on Assignment.Id still match.
        /// </summary>
        public void UpsertAssignmentChart(AssignmentChart assignmentChart)
        {
            var command = new SQLiteCommand(BuildUpsertAssignmentChartSql());
            command.Parameters.Add("@Id", DbType.String).Value = assignmentChart.Id;
            command.Parameters.Add("@AssignmentId", DbType.String).Value = assignmentChart.AssignmentId;
            command.Parameters.Add("@ChartId", DbType.String).Value = assignmentChart.ChartId;

            base.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Chart is bound as a string into an INTEGER column, where affinity stores numeric text as
        /// a number; this keeps ORDER BY Chart numeric.
        /// </summary>
        public void UpsertChart(ChartInfo chart)
        {
            var command = new SQLiteCommand(BuildUpsertChartSql());
            command.Parameters.Add("@Id", DbType.String).Value = chart.Id;
            command.Parameters.Add("@HostId", DbType.String).Value = chart.NodeId;
            command.Parameters.Add("@Chart", DbType.String).Value = chart.Chart;
            command.Parameters.Add("@ChartName", DbType.String).Value = chart.ChartName;
            command.Parameters.Add("@ChartType", DbType.String).Value = chart.ChartType;
            command.Parameters.Add("@MemsAxis", DbType.String).Value = chart.MemsAxis;
            command.Parameters.Add("@Visible", DbType.Boolean).Value = chart.Visible;
            base.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Deletes the assignment and its chart links. The links command filters on AssignmentId
        /// directly, not through a subquery, so running it after the Assignment delete is harmless.
        /// Chart rows stay even if left empty; DeleteEmptyCharts removes those.
        /// </summary>
        public void DeleteAssignment(int assignmentId)
        {
            var deleteAssignmentCmd = new SQLiteCommand("DELETE FROM Assignment WHERE Id = @AssignmentId");
            deleteAssignmentCmd.Parameters.Add("@AssignmentId", DbType.Int32).Value = assignmentId;

            var deleteAssignmentChartsCmd = new SQLiteCommand("DELETE FROM AssignmentChart WHERE AssignmentId = @AssignmentId");
            deleteAssignmentChartsCmd.Parameters.Add("@AssignmentId", DbType.Int32).Value = assignmentId;

            base.ExecuteNonQuery(null, new List<SQLiteCommand> { deleteAssignmentCmd, deleteAssignmentChartsCmd });
        }

        /// <summary>
        /// Removes one link only; the assignment and the chart stay.
        /// </summary>
        public void DeleteAssignmentChart(Guid assignmentChartId)
        {
            var command = new SQLiteCommand("DELETE FROM AssignmentChart WHERE Id = @AssignmentChartId");
            command.Parameters.Add("@AssignmentChartId", DbType.String).Value = assignmentChartId;
            base.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Removes every link to the chart but leaves the chart row and the assignments in place.
        /// </summary>
        public void DeleteAllAssignmentsForChart(Guid chartId)
        {
            var command = new SQLiteCommand("DELETE FROM AssignmentChart WHERE ChartId = @ChartId");
            command.Parameters.Add("@ChartId", DbType.String).Value = chartId;
            base.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Removes the chart and all links to it; the assignments themselves stay.
        /// </summary>
        public void DeleteChart(Guid chartId)
        {
            var deleteChartCmd = new SQLiteCommand("DELETE FROM Chart WHERE Id = @ChartId");
            deleteChartCmd.Parameters.Add("@ChartId", DbType.String).Value = chartId;

            var deleteAssignmentChartsCmd = new SQLiteCommand("DELETE FROM AssignmentChart WHERE ChartId = @ChartId");
            deleteAssignmentChartsCmd.Parameters.Add("@ChartId", DbType.String).Value = chartId;

            base.ExecuteNonQuery(null, new List<SQLiteCommand> { deleteChartCmd, deleteAssignmentChartsCmd });
        }
        /// <summary>
        /// Deletes the host's charts that have no link row left, so a chart still linked to any
        /// assignment survives.
        /// </summary>
        public void DeleteEmptyCharts(Guid nodeId)
        {
            var command = new SQLiteCommand("DELETE FROM Chart WHERE HostId = @HostId AND " +
                " NOT EXISTS(SELECT * FROM AssignmentChart AC WHERE AC.ChartId = Chart.Id)");
            command.Parameters.Add("@HostId", DbType.String).Value = nodeId;
            base.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Creates the SensorCollection table when VerifyTable finds it absent. Id is the key
        /// UpsertSensorCollection matches on, and NodeId is the column GetSensorCollectionsForNode
        /// filters by.
        /// </summary>
        public void VerifySensorCollectionTable()
        {

            var CreateSensorCollectionTable =
                $"CREATE TABLE {"SensorCollection"} (" + Environment.NewLine +
                " Id TEXT PRIMARY KEY NOT NULL, " + Environment.NewLine +
                " NodeId TEXT NOT NULL, " + Environment.NewLine +
                " Name TEXT NOT NULL, " + Environment.NewLine +
                " Type TEXT NOT NULL, " + Environment.NewLine +
                " Serialized TEXT NOT NULL " + Environment.NewLine +
                ")";
            base.VerifyTable("SensorCollection", CreateSensorCollectionTable);
        }


        /// <summary>
        /// Only the JSON column matters here; NodeId, Name and Type are stored separately so that
        /// queries can filter on them.
        /// </summary>
        private SensorCollection SensorCollectionRowHandler(SQLiteDataReader dataReader)
        {
            var json = dataReader["Serialized"].ToString();
            return JsonConvert.DeserializeObject<SensorCollection>(json);
        }

        /// <summary>
        /// Returns an empty list when the node has no collections.
        /// </summary>
        public List<SensorCollection> GetSensorCollectionsForNode(Guid nodeId)
        {
            var command = new SQLiteCommand("SELECT * FROM SensorCollection where NodeId = @NodeId;");
            command.Parameters.Add("@NodeId", DbType.String).Value = nodeId;
            return ExecuteQuery(command, SensorCollectionRowHandler);
        }


        /// <summary>
        /// Returns null when the id is unknown. Id is the primary key, so SingleOrDefault never
        /// meets the two or more rows that would make it throw.
        /// </summary>
        public SensorCollection GetSensorCollectionById(Guid collectionId)
        {
            var command = new SQLiteCommand("SELECT * FROM SensorCollection where Id = @CollectionId;");
            command.Parameters.Add("@CollectionId", DbType.String).Value = collectionId;
            return ExecuteQuery(command, SensorCollectionRowHandler).SingleOrDefault();
        }

        /// <summary>
        /// Returns the sensor's non-deleted assignments without the chart join, so each assignment
        /// appears once whether or not it is linked to a chart. Chart and ChartName stay unset, and
        /// there is no ORDER BY.
        /// </summary>
        public List<GeoNetSeriesAssignmentInfo> GetAssignmentsForSensor(Guid sensorId)
        {
            SQLiteCommand query = new SQLiteCommand("SELECT Id, CurrentlyAttached, SensorId, HostId, SensorKey, Start, End " +
                                                    " FROM Assignment " +
                                                    " WHERE Deleted = 0 AND SensorId = @SensorId ");
            query.Parameters.Add("@SensorId", DbType.String).Value = sensorId;

            return ExecuteQuery(query, HandleAssignmentInfoRow);
        }

        /// <summary>
        /// CurrentlyAttached uses Convert.ToBoolean on the raw value.
        /// </summary>
        private static GeoNetSeriesAssignmentInfo HandleAssignmentInfoRow(SQLiteDataReader reader)
        {
            return new GeoNetSeriesAssignmentInfo()
            {
                Id = int.Parse(reader["Id"].ToString()),
                CurrentlyAttached = Convert.ToBoolean(reader["CurrentlyAttached"]),
                SensorId = Guid.Parse(reader["SensorId"].ToString()),
                NodeId = Guid.Parse(reader["HostId"].ToString()),
                SensorKey = reader["SensorKey"].ToString(),
                StartDate = new DateTime(long.Parse(reader["Start"].ToString()), DateTimeKind.Utc),
                EndDate = new DateTime(long.Parse(reader["End"].ToString()), DateTimeKind.Utc)
            };
        }

        /// <summary>
        /// Adds or updates a row in the SensorCollection table.  If the MEMs calculation has
        /// changed, removes the chart assignments of the collection's sensors and deletes
        /// the charts of the node that are left empty.
        /// </summary>
        public void UpsertSensorCollection(SensorCollection sensorCollection)
        {
            // A collection without a CollectionId skips the comparison. The MEMS cleanup below
            // runs only when a stored collection has a MemsCollection whose Calculation differs
            // from the new one's. If the new collection has no MemsCollection while the stored one
            // does, reading its Calculation throws NullReferenceException.
            var sensorCollectionFromDb = sensorCollection.CollectionId.HasValue ? GetSensorCollectionById(sensorCollection.CollectionId.Value) : null;
            if (sensorCollectionFromDb != null && sensorCollectionFromDb.MemsCollection != null && sensorCollectionFromDb.MemsCollection.Calculation != sensorCollection.MemsCollection.Calculation)
            {
                // Candidates come from GetSensorInfoForNode, so only sensors with a non-deleted
                // assignment are considered. A sensor listed twice just repeats a delete that
                // matches nothing the second time.
                var sensorsToDelete = GetSensorInfoForNode(sensorCollection.NodeId).Where(s => s.CollectionId == sensorCollection.CollectionId).ToList();
                foreach (var sensor in sensorsToDelete)
                {
                    var deleteAssignmentCharts = BuildDeleteAssignmentChartsCmd(sensor.SensorInfoId);
                    // Each delete runs as its own statement, so an exception part-way through
                    // leaves the earlier sensors' links already removed.
                    base.ExecuteNonQuery(deleteAssignmentCharts);
                }
                // Runs after the links are gone and removes every chart of the node left without
                // links, not just this collection's charts.
                DeleteEmptyCharts(sensorCollection.NodeId);
            }
            // The collection row is written whether or not the cleanup ran.
            using (SQLiteCommand command = new SQLiteCommand(BuildUpsertSensorCollection()))
            {
                command.Parameters.Add("@Id", DbType.String).Value = sensorCollection.CollectionId.ToString();
                command.Parameters.Add("@NodeId", DbType.String).Value = sensorCollection.NodeId.ToString();
                command.Parameters.Add("@Name", DbType.String).Value = sensorCollection.Name.ToString();
                command.Parameters.Add("@Type", DbType.String).Value = sensorCollection.Type.ToString();
                command.Parameters.Add("@Serialized", DbType.String).Value = JsonConvert.SerializeObject(sensorCollection);
                base.ExecuteNonQuery(command);
            }
        }

        /// <summary>
        /// Returns null when the collection doesn't exist; otherwise it returns the ids of the
        /// sensors removed, which may be an empty list. Sensors are picked from all sensors of the
        /// collection's node whose CollectionId matches. Each goes through DeleteSensorInfo, which
        /// also drops its assignments and chart links, and the collection row is deleted last.
        /// Export rows of those sensors remain until CleanupDB runs at the next Initialize.
        /// </summary>
        public List<Guid> DeleteSensorCollection(Guid collectionId)
        {
            var sensorCollection = GetSensorCollectionById(collectionId);
            if (sensorCollection == null) return null;
            var deletedSensors = new List<Guid>();
            foreach (var sensorInfo in GetAllSensorInfos().Where(s => s.ParentHostId == sensorCollection.NodeId))
            {
                if (sensorInfo.CollectionId == collectionId)
                {
                    deletedSensors.Add(sensorInfo.SensorInfoId);
                    DeleteSensorInfo(sensorInfo.SensorInfoId);
                }
            }
            SQLiteCommand deleteCmd = new SQLiteCommand("DELETE FROM SensorCollection WHERE Id = @CollectionId");
            deleteCmd.Parameters.Add("@CollectionId", DbType.String).Value = collectionId.ToString();
            base.ExecuteNonQuery(deleteCmd);
            return deletedSensors;
        }
        /// <summary>
        /// Returns the export rows of one network in ascending SequenceNumber order.
        /// </summary>
        public List<SensorExport> GetSensorsForExportByNetwork(Guid networkId)
        {
            SQLiteCommand query = new SQLiteCommand("SELECT * " +
                                                    "FROM SensorExport " +
                                                    "WHERE NetworkId = @NetworkId " +
                                                    "ORDER BY SequenceNumber");

            query.Parameters.Add("@NetworkId", DbType.String).Value = networkId.ToString();

            return ExecuteQuery(query, HandleSensorExportRow);
        }

        /// <summary>
        /// Returns the export rows of one host, with no ordering.
        /// </summary>
        public List<SensorExport> GetSensorsForExportByHost(Guid hostId)
        {
            SQLiteCommand query = new SQLiteCommand("SELECT * " +
                                                    "FROM SensorExport " +
                                                    "WHERE HostId = @HostId");

            query.Parameters.Add("@HostId", DbType.String).Value = hostId.ToString();

            return ExecuteQuery(query, HandleSensorExportRow);
        }

        /// <summary>
        /// The constructor arguments are Id, SensorId, HostId, NetworkId, SequenceNumber, in that
        /// order; every id column must hold valid Guid text.
        /// </summary>
        private static SensorExport HandleSensorExportRow(SQLiteDataReader reader)
        {
            return new SensorExport(
                Guid.Parse(reader["Id"].ToString()),
                Guid.Parse(reader["SensorId"].ToString()),
                Guid.Parse(reader["HostId"].ToString()),
                Guid.Parse(reader["NetworkId"].ToString()),
                int.Parse(reader["SequenceNumber"].ToString()));
        }

        public void DeleteSensorExport(Guid sensorId)
        {
            SQLiteCommand command = new SQLiteCommand(
                "DELETE FROM SensorExport WHERE SensorId = @Id;");

            command.Parameters.Add("@Id", DbType.String).Value = sensorId;
            base.ExecuteNonQuery(command);
        }

        /// <summary>
        /// Removes the export rows of every sensor of the host.
        /// </summary>
        public void DeleteSensorExportForHost(Guid hostId)
        {
            SQLiteCommand command = new SQLiteCommand(
                "DELETE FROM SensorExport WHERE HostId = @HostId;");

            command.Parameters.Add("@HostId", DbType.String).Value = hostId;
            base.ExecuteNonQuery(command);
        }

        /// <summary>
        /// MAX over no rows still yields one row holding NULL, so indexing [0] always finds a row.
        /// With SequenceNumbers 1, 4 and 2 in the network the result is 4; with none,
        /// HandleMaxSequence turns the NULL into 0.
        /// </summary>
        public int GetMaxSequenceNumber(Guid networkId)
        {
            SQLiteCommand query = new SQLiteCommand("SELECT MAX(sequencenumber) FROM sensorExport " +
                                                    "WHERE networkid = @NetworkId; ");
            query.Parameters.Add("@NetworkId", DbType.String).Value = networkId.ToString();
            return ExecuteQuery(query, HandleMaxSequence)[0];
        }

        /// <summary>
        /// A NULL maximum converts to text of length 0, which maps to 0; any other value must parse
        /// as an int.
        /// </summary>
        private static int HandleMaxSequence(SQLiteDataReader reader)
        {
            string max = reader[0].ToString();
            if (max.Length > 0)
                return int.Parse(max);
            return 0;
        }

        /// <summary>
        /// CreatedDateTime is TEXT because UpsertProject stores it in the round-trip "o" format
        /// that HandleProjectRow parses back.
        /// </summary>
        public void CreateProjectTable()
        {
            var CreateSensorProjectTable =
                $"CREATE TABLE {"Project"} (" +
                " Id TEXT PRIMARY KEY, " +
                " Name TEXT NOT NULL, " +
                " Description TEXT NULL, " +
                " CreatedDateTime TEXT NOT NULL " +
                ")";

            base.VerifyTable("Project", CreateSensorProjectTable);
        }


        /// <summary>
        /// An existing project gets only its Name and Description updated; CreatedDateTime keeps
        /// the value from the first insert.
        /// </summary>
        public void UpsertProject(Project project)
        {
            using (var cmd = new SQLiteCommand("UPDATE Project SET" +
                " Name =  @Name," +
                " Description =  @Description" +
                " WHERE @Id = Id; " +
                " INSERT INTO Project (" +
                " Id, " +
                " Name, " +
                " Description, " +
                " CreatedDateTime" +
                " ) " +
                " SELECT " +
                " @Id, " +
                " @Name, " +
                " @Description, " +
                " @CreatedDateTime" +
                " WHERE changes() == 0;"))
            {
                cmd.Parameters.Add("@Id", DbType.String).Value = project.Id.ToString();
                cmd.Parameters.Add("@Name", DbType.String).Value = project.Name;
                cmd.Parameters.Add("@Description", DbType.String).Value = project.Description;
                // "o" writes the full-precision round-trip form, including Z for UTC or an offset
                // for local times, which HandleProjectRow needs for ParseExact.
                cmd.Parameters.Add("@CreatedDateTime", DbType.String).Value = project.CreatedDateTime.ToString("o");
                base.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Only the Project row is deleted; NetworkInfo rows keep their ProjectId. SQLite column
        /// names are case-insensitive, so ID matches Id.
        /// </summary>
        public void DeleteProject(Guid projectId)
        {
            using (var cmd = new SQLiteCommand("DELETE FROM Project WHERE ID = @Id"))
            {
                cmd.Parameters.Add("@Id", DbType.String).Value = projectId.ToString();
                base.ExecuteNonQuery(cmd);
            }
        }
        /// <summary>
        /// ParseExact with "o" and RoundtripKind restores the DateTimeKind that was written, and
        /// text in any other form throws FormatException. A NULL Description reads back as an empty
        /// string.
        /// </summary>
        private Project HandleProjectRow(SQLiteDataReader reader)
        {
            var createdDateTimeString = reader["CreatedDateTime"].ToString();
            return new Project()
            {
                Id = Guid.Parse(reader["Id"].ToString()),
                Name = reader["Name"].ToString(),
                Description = reader["Description"].ToString(),
                CreatedDateTime = DateTime.ParseExact(
                    createdDateTimeString,
                    "o",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind),

            };
        }

        /// <summary>
        /// Returns all projects in SQLite's row order.
        /// </summary>
        public List<Project> GetAllProjects()
        {
            var command = new SQLiteCommand("SELECT * FROM Project");
            return ExecuteQuery(command, HandleProjectRow);
        }

        /// <summary>
        /// Holds download progress per host. LastReadArray and NumberOfArraysRead default to 0, and
        /// LastUpdated is stored as round-trip text.
        /// </summary>
        public void CreateDownloadTable()
        {
            var CreateSensorDownloadTable =
                $"CREATE TABLE {"Download"} (" +
                " Id TEXT PRIMARY KEY, " +
                " HostId TEXT NOT NULL, " +
                " LastReadArray INTEGER NOT NULL DEFAULT(0), " +
                " LastUpdated TEXT NOT NULL, " +
                " NumberOfArraysRead INTEGER NOT NULL DEFAULT(0), " +
                " Message TEXT NULL " +
                ")";

            base.VerifyTable("Download", CreateSensorDownloadTable);
        }

        /// <summary>
        /// LastReadArray and NumberOfArraysRead are parsed as uint, so negative values throw.
        /// LastUpdated must be "o" text, and a NULL Message becomes an empty string.
        /// </summary>
        private Download HandleDownloadRow(SQLiteDataReader reader)
        {
            return new Download(
                Guid.Parse(reader["Id"].ToString()),
                Guid.Parse(reader["HostId"].ToString()),
                uint.Parse(reader["LastReadArray"].ToString()),
                DateTime.ParseExact(
                    reader["LastUpdated"].ToString(),
                    "o",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind),
                uint.Parse(reader["NumberOfArraysRead"].ToString()),
                reader["Message"].ToString());
        }

        /// <summary>
        /// Only UpdateMessage is returned; the other columns are used only in
        /// GetFirmwareVersionAlert's WHERE clause.
        /// </summary>
        private string HandleFirmwareVersionAlertRow(SQLiteDataReader reader)
        {
            return reader["UpdateMessage"].ToString();
        }

        /// <summary>
        /// Returns null when the host has no row. The table is keyed by Id, not HostId, so with
        /// several rows for one host the one returned is whichever SQLite yields first.
        /// </summary>
        public Download GetDownloadInfo(Guid hostId)
        {
            var command = new SQLiteCommand("SELECT * FROM Download WHERE HostId = @HostId");
            command.Parameters.Add("@HostId", DbType.String).Value = hostId.ToString();
            return ExecuteQuery(command, HandleDownloadRow).FirstOrDefault();
        }


        /// <summary>
        /// Keyed on the download's Id, so a second Download for the same host with a different Id
        /// adds another row rather than replacing the first.
        /// </summary>
        public void UpsertDownloadInfo(Download download)
        {
            using (var cmd = new SQLiteCommand("UPDATE Download SET" +
                " HostId =  @HostId," +
                " LastReadArray =  @LastReadArray," +
                " LastUpdated =  @LastUpdated," +
                " NumberOfArraysRead = @NumberOfArraysRead," +
                " Message =  @Message" +
                " WHERE @Id = Id; " +
                " INSERT INTO Download (" +
                " Id, " +
                " HostId, " +
                " LastReadArray, " +
                " LastUpdated," +
                " NumberOfArraysRead," +
                " Message " +
                " ) " +
                " SELECT " +
                " @Id, " +
                " @HostId, " +
                " @LastReadArray, " +
                " @LastUpdated," +
                " @NumberOfArraysRead," +
                " @Message " +
                " WHERE changes() == 0;"))
            {
                cmd.Parameters.Add("@Id", DbType.String).Value = download.Id.ToString();
                cmd.Parameters.Add("@HostId", DbType.String).Value = download.HostId;
                cmd.Parameters.Add("@LastReadArray", DbType.Int64).Value = download.LastReadArray;
                cmd.Parameters.Add("@LastUpdated", DbType.String).Value = download.LastUpdated.ToString("o");
                cmd.Parameters.Add("@NumberOfArraysRead", DbType.Int64).Value = download.NumberOfArraysRead;
                cmd.Parameters.Add("@Message", DbType.String).Value = download.Message;
                base.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Removes every download row of the host.
        /// </summary>
        public void DeleteDownloadInfo(Guid hostId)
        {
            var command = new SQLiteCommand("DELETE FROM Download WHERE HostId = @HostId");
            command.Parameters.Add("@HostId", DbType.String).Value = hostId.ToString();
            base.ExecuteNonQuery(command);
        }


        /// <summary>
        /// Replaces the whole alert table on each call: creates it if absent, deletes every row,
        /// then inserts one row per entry of the JSON, which Json.NET reads as a DataTable built
        /// from an array of objects. JSON that yields no column for one of the five names makes the
        /// row indexer throw, and a duplicate ID violates the primary key. In either case the table
        /// has already been emptied and holds only the rows inserted before the failure.
        /// </summary>
        public void CreateFirmwareVersionAlertsTable(string jsonString)
        {
            string createTableCommand =
                $"CREATE TABLE {"FirmwareVersionAlerts"} (" +
                " ID INT PRIMARY KEY, " +
                " ModelSubstring TEXT," +
                " AlertBelowSerial INT," +
                " Version TEXT," +
                " UpdateMessage TEXT" +
                ")";
            VerifyTable("FirmwareVersionAlerts", createTableCommand);
            SQLiteCommand deleteData = new SQLiteCommand("DELETE FROM FirmwareVersionAlerts");
            ExecuteNonQuery(deleteData);

            var dataTable = JsonConvert.DeserializeObject<DataTable>(jsonString);
            foreach (DataRow row in dataTable.Rows)
            {
                InsertFirmwareVersionAlert(row);
            }
        }

        /// <summary>
        /// A plain INSERT, so an ID already in the table throws. Each value is taken from the
        /// DataRow as is.
        /// </summary>
        public void InsertFirmwareVersionAlert(DataRow row)
        {
            using (var cmd = new SQLiteCommand(" INSERT INTO FirmwareVersionAlerts (" +
                " ID, " +
                " ModelSubstring, " +
                " AlertBelowSerial, " +
                " Version, " +
                " UpdateMessage)" +
                " VALUES (" +
                " @ID, " +
                " @ModelSubstring, " +
                " @AlertBelowSerial, " +
                " @Version, " +
                " @UpdateMessage);"))
            {
                cmd.Parameters.Add("@ID", DbType.Int64).Value = row["ID"];
                cmd.Parameters.Add("@ModelSubstring", DbType.String).Value = row["ModelSubstring"];
                cmd.Parameters.Add("@AlertBelowSerial", DbType.Int64).Value = row["AlertBelowSerial"];
                cmd.Parameters.Add("@Version", DbType.String).Value = row["Version"];
                cmd.Parameters.Add("@UpdateMessage", DbType.String).Value = row["UpdateMessage"];
                base.ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Returns the UpdateMessage of the first matching alert. A row matches when its Version
        /// equals the given version and either the model contains ModelSubstring (via LIKE '%' ||
        /// ModelSubstring || '%') or the serial number is below AlertBelowSerial. The serial is
        /// bound as text, but SQLite applies the INT column's numeric affinity to it, so "500" &lt;
        /// 1000 holds. A non-numeric serial stays text, which SQLite orders after every number, so
        /// it never matches that branch.
        /// </summary>
        public string GetFirmwareVersionAlert(ushort? version, string model, string serialNumber)
        {
            SQLiteCommand command = new SQLiteCommand("SELECT * FROM FirmwareVersionAlerts WHERE " +
                "(Version = @Version and @Model LIKE '%' || ModelSubstring || '%') OR " +
                 "(Version = @Version2 and @SerialNumber < AlertBelowSerial)");
            // The version is compared as text, so the stored Version must be written the way
            // ushort.ToString() prints it, without leading zeros.
            command.Parameters.Add("@Version", DbType.String).Value = version.ToString();
            command.Parameters.Add("@Version2", DbType.String).Value = version.ToString();
            command.Parameters.Add("@Model", DbType.String).Value = model;
            command.Parameters.Add("@SerialNumber", DbType.String).Value = serialNumber;
            // Without the table the method returns an empty string; with the table but no match,
            // FirstOrDefault returns null. Callers therefore see two different values for "no
            // alert".
            if (DatabaseObjectExists("FirmwareVersionAlerts"))
                return ExecuteQuery(command, HandleFirmwareVersionAlertRow).FirstOrDefault();
            else
                return "";
        }
        /// <summary>
        /// Adds the channel columns and fills them for MEMS hosts. The ALTERs fail if the columns
        /// already exist, so this can succeed only once on a database. A sensor whose display name
        /// contains AxisA, AxisB or MEMSTherm gets its DropNumber as LoggerChannel and
        /// SensorChannel 1, 2 or 0. The checks run in that order, so a name containing both AxisA
        /// and MEMSTherm ends with 0. Other sensors are not rewritten here, leaving NULL in both
        /// new columns.
        /// </summary>
        public void AddChannelIDsToSensorInfo()
        {
            // create new columns for logger/sensor channel
            using (SQLiteCommand command1 = new SQLiteCommand("ALTER TABLE SensorInfo ADD COLUMN LoggerChannel INTEGER;"))
            {
                base.ExecuteNonQuery(command1);
            }
            using (SQLiteCommand command2 = new SQLiteCommand("ALTER TABLE SensorInfo ADD COLUMN SensorChannel INTEGER;"))
            {
                base.ExecuteNonQuery(command2);
            }

            // Only hosts whose DeviceType equals the name of the mems enum value are handled.
            var hosts = sensorHostRepository.GetHostInfos(HostType.Host.ToString()).Where(o => o.DeviceType == Agent.Core.SensorNetworks.DeviceType.mems.ToString()).ToList();
            var sensorInfos = sensorInfoRepository.GetAllSensorInfos().ToList();
            foreach (var sensorHost in hosts)
            {
                // Each host's sensors are picked by ParentHostId from the list loaded once above.
                foreach (var sensor in sensorInfos.ToList().Where(o => o.ParentHostId == sensorHost.HostId))
                {
                    // identify MEMS series by their display name
                    if (sensor.SeriesDescript.DisplayName.Contains("AxisA") || sensor.SeriesDescript.DisplayName.Contains("AxisB") || sensor.SeriesDescript.DisplayName.Contains("MEMSTherm"))
                    {
                        sensor.LoggerChannel = sensor.DropNumber;
                        if (sensor.SeriesDescript.DisplayName.Contains("AxisA"))
                            sensor.SensorChannel = 1;
                        if (sensor.SeriesDescript.DisplayName.Contains("AxisB"))
                            sensor.SensorChannel = 2;
                        if (sensor.SeriesDescript.DisplayName.Contains("MEMSTherm"))
                            sensor.SensorChannel = 0;

                        // The upsert goes through sensorInfoRepository and now fills the new
                        // columns as well as the JSON.
                        sensorInfoRepository.UpsertSensorInfo(sensor);
                    }
                }
            }
        }
        /// <summary>
        /// Runs the conversion for every host of HostType.Host whose DeviceType is mems.
        /// </summary>
        public void ConvertMEMSPartialRawDataToObservations()
        {
            var memsHosts = sensorHostRepository.GetHostInfos(HostType.Host.ToString())
                .Where(o => o.DeviceType == Agent.Core.SensorNetworks.DeviceType.mems.ToString())
                .ToList();

            ConvertMEMSPartialRawDataToObservations(memsHosts);
        }

        /// <summary>
        /// For each host, loads its GeoNetFullDataReading readings over the whole DateTime range
        /// and keeps those with a base array. That list goes to InsertObservations once for every
        /// MEMS channel map. A host with no such readings still passes an empty list for each map.
        /// </summary>
        public void ConvertMEMSPartialRawDataToObservations(List<ISensorHostInfo> sensorHostInfos)
        {
            foreach (var sensorHost in sensorHostInfos)
            {
                var partialRawDataReadings = sensorHostReadingRepository.GetReadingsList<GeoNetFullDataReading>(sensorHost.HostId, DateTime.MinValue, DateTime.MaxValue);
                var readingsWithBaseArray = partialRawDataReadings.ToList().Where(o => o.HasBaseArray()).ToList();

                foreach (var memsMap in ChannelMaps.GetDeviceMap(Agent.Core.SensorNetworks.DeviceType.mems))
                {
                    observationRepository.InsertObservations(memsMap, sensorHost.HostId, readingsWithBaseArray);
                }
            }
        }

        /// <summary>
        /// Matches on host and both channels with SQL equality, so a null loggerChannel or
        /// sensorChannel is bound as NULL; "= NULL" matches no row, giving an empty list. Timestamp
        /// comes from the JSON, and Description is selected but not read.
        /// </summary>
        public List<IGeoNetSensorInfo> GetSensorInfosByChannels(Guid HostId, int? loggerChannel, int? sensorChannel)
        {
            CheckInitialized();

            SQLiteCommand command = new SQLiteCommand(
                "SELECT Serialized, Description FROM SensorInfo where HostId = @HostId AND LoggerChannel = @LoggerChannel AND SensorChannel = @SensorChannel;");

            command.Parameters.Add("@HostId", DbType.String);
            command.Parameters.Add("@LoggerChannel", DbType.Int64);
            command.Parameters.Add("@SensorChannel", DbType.Int64);

            var sensorInfos = new List<IGeoNetSensorInfo>();

            using (SQLiteConnection connection = GetConnection())
            {
                connection.Open();

                using (command)
                {
                    command.Connection = connection;
                    command.Parameters["@HostId"].Value = HostId;
                    command.Parameters["@LoggerChannel"].Value = loggerChannel;
                    command.Parameters["@SensorChannel"].Value = sensorChannel;

                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            var json = dataReader[0].ToString();
                            var info = JsonConvert.DeserializeObject<GeoNetSensorInfo>(json);
                            sensorInfos.Add(info);
                        }
                    }
                }
            }

            return sensorInfos;
        }
    }
}
