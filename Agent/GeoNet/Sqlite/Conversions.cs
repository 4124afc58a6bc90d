/*
 * Upgrades a GeoNet SQLite database, both schema and data, from a stored version number to the
 * current one, one step at a time, then optionally moves hosts' last-good-data time back so recent
 * readings are collected again. DoPendingConversions checks the stored version against the
 * AllConversions table and zips up the existing database files if any step will run. It then runs
 * each pending conversion in array order and records the new version after each one. Each
 * conversion receives the repository and a log writer and works through the repository's
 * table-creation, query and upsert methods or raw SQL commands. Later steps use tables and columns
 * made by earlier ones, so the order of the array matters.
 */
using Agent.Core.Logging;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using Agent.Core.Settings;
using Agent.GeoNet.General;
using Agent.GeoNet.Sqlite;
using Agent.Sqlite;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Api.SeriesDescriptors;
using GarveVio.Proxy.StorageClasses;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;


namespace Agent.GeoNet.Sqlite
{
    /// <summary>
    /// All members are static; the class holds the ordered conversion list and the helpers those
    /// conversions share.
    /// </summary>
    public class Conversions
    {
        /// <summary>
        /// Pairs a version number with the action that moves the database from that version to the
        /// next.
        /// </summary>
        private struct Conversion
        {
            /// <summary>
            /// The version the database must be at before this conversion runs; it must equal the
            /// entry's index in AllConversions.
            /// </summary>
            public readonly int version;

            public readonly Action<GeoNetSqliteNetworkRepository, ILogWriter> conversion;

            public Conversion(int version, Action<GeoNetSqliteNetworkRepository, ILogWriter> conversion)
            {
                this.version = version;
                this.conversion = conversion;
            }
        }

        /// <summary>
        /// Entry i converts version i to version i + 1, so the array length is the current version.
        /// With 11 entries, a database at version 9 runs entries 9 and 10 and ends at version 11. A
        /// new conversion is appended with the next number.
        /// </summary>
        private static readonly Conversion[] AllConversions =
        {
            new Conversion(0, NetworkInfoSchedule),
            new Conversion(1, SensorCollection),
            new Conversion(2, SplitAssignmentInfo),
            new Conversion(3, AddChartType),
            new Conversion(4, AddColumnsToChart),
            new Conversion(5, UpdateSensorInfoSeriesDescription),
            new Conversion(6, SetSensorRawLocation),
            new Conversion(7, CreateSensorExport),
            new Conversion(8, RemoveDeletedNodesFromExportList),
            new Conversion(9, LC4Projects),
            new Conversion(10, MEMSPartialRawDataToObservations)
        };

        public static void DoPendingConversions(GeoNetSqliteNetworkRepository networkInfoRepository, int version, ILogWriter applicationLog)
        {
            // A version above the array length comes from newer software, so the code refuses to
            // start instead of running nothing.
            if(version > AllConversions.Length)
            {
                throw new ApplicationException(string.Format("Unable to convert database.  Database version '{0}' is newer than this software version.", version));
            }

            // A backup is made only when at least one conversion will run; a database already at
            // the current version is not zipped.
            if(version < AllConversions.Length)
            {
                BackupDatabase(applicationLog, networkInfoRepository.DatabasePath());
            }

            for(int i = version; i < AllConversions.Length; i++)
            {
                // Guards against misnumbered entries, but only the entries that actually run are
                // checked.
                if(i != AllConversions[i].version)
                {
                    throw new ApplicationException("GeoNetSqliteNetworkRepository Conversions: version numbers in AllConversions out of sequence");

                }
                applicationLog.AddEntry(new LogEntry(MessageLevel.Info, typeof(Conversions).FullName, string.Format("Running conversion {0} to version {1}", i, i + 1)));
                AllConversions[i].conversion(networkInfoRepository, applicationLog);
                // The version is stored after each step. If a later step throws, the next start
                // resumes at the failing step and does not repeat finished ones.
                networkInfoRepository.UpdateGeoNetVersion(i + 1);
            }

            // Runs even when no conversion was pending, so every successful call reaches it.
            RecollectDataOnStartup(networkInfoRepository, applicationLog);
        }

        /// <summary>
        /// For each non-deleted GeoNet host on a token connection, moves LastGoodDataTime back to
        /// RecollectDataRangeDays before its most recent usable full-data reading, unless it is
        /// already earlier. The setting defaults to "1" when absent, and zero or a negative value
        /// turns this off. Example: with 1, a last reading at 10:00 and a LastGoodDataTime later
        /// than 10:00 the previous day gives 10:00 the previous day.
        /// </summary>
        private static void RecollectDataOnStartup(GeoNetSqliteNetworkRepository networkInfoRepository, ILogWriter applicationLog)
        {
            //Only needed if parameter is positive and non zero
            if(int.Parse(ApplicationSettings.GetGlobalSettingsProvider().GetSetting("Agent.Geonet.Sqlite.Conversions", "RecollectDataRangeDays", 1.ToString())) > 0)
            {
                try
                {
                    ISensorHostInfoRepository hostInfoRepo = networkInfoRepository.sensorHostRepository;
                    // The same object serves as both host-info and reading repository; if it does
                    // not implement the reading interface, the cast throws and is logged and
                    // rethrown below.
                    ISensorHostReadingRepository readingRepo = (ISensorHostReadingRepository)networkInfoRepository.sensorHostRepository;
                    ISensorHostInfo[] hostInfos = hostInfoRepo.GetAllButDeletedHostInfos();

                    for (int i = 0; i < hostInfos.Length; i++)
                    {
                        ISensorHostInfo host = hostInfos[i];
                        Guid networkId;
                        // Hosts that are not GeoNet nodes have no network to look up, and are
                        // skipped.
                        if (host is GeoNetSensorHostInfo geoNetHost && (networkId = geoNetHost.NetworkId) != Guid.Empty)
                        {
                            IGeoNetSensorNetworkInfo networkInfo = networkInfoRepository.GetNetworkInfo(networkId);
                            // Only connections whose text begins with TOKEN: or DTOKEN:, in any
                            // case, are rolled back; other networks keep their times.
                            if (networkInfo.Connection.ToUpper().StartsWith("TOKEN:") || networkInfo.Connection.ToUpper().StartsWith("DTOKEN:"))
                            {
                                // Looks for the latest usable reading up to the current UTC time;
                                // hosts with none are left alone.
                                GeoNetFullDataReading originLastReading = readingRepo.GetMostRecentUsableReading<GeoNetFullDataReading>(host.HostId, DateTime.UtcNow);
                                if (originLastReading != null)
                                {
                                    DateTime lastReadingTime = originLastReading.Time;
                                    DateTime rangeStartTime = DateTime.MinValue;
                                    // Requires the reading to be more than N days after
                                    // DateTime.MinValue, so subtracting N days below cannot go
                                    // under the minimum date and throw.
                                    if (lastReadingTime > rangeStartTime.AddDays(int.Parse(ApplicationSettings.GetGlobalSettingsProvider().GetSetting("Agent.Geonet.Sqlite.Conversions", "RecollectDataRangeDays", 1.ToString()))))
                                    {
                                        rangeStartTime = originLastReading.Time;
                                        DateTime potentialLastGoodDataTime = rangeStartTime.AddDays(-1 * int.Parse(ApplicationSettings.GetGlobalSettingsProvider().GetSetting("Agent.Geonet.Sqlite.Conversions", "RecollectDataRangeDays", 1.ToString())));
                                        // Only ever moves the time backwards; a host whose
                                        // LastGoodDataTime is already earlier is not written.
                                        if (potentialLastGoodDataTime < host.LastGoodDataTime)
                                        {
                                            host.LastGoodDataTime = potentialLastGoodDataTime;
                                            hostInfoRepo.UpsertHostInfo(host);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    // The error is logged and rethrown, so the failure reaches the caller of
                    // DoPendingConversions.
                    applicationLog.AddEntry(new LogEntry(MessageLevel.Error, "RecollectDataOnStartup", $"Error while rolling back LastGoodDataTime in Conversions.cs: '{ex.Message}'"));
                    throw;
                }
            }
        }

        /// <summary>
        /// Zips agent.id and the five companion files that share the database's base name into a
        /// zip named by local time in the same directory. Paths are built with backslash
        /// separators. If any file is missing, only an info entry is logged. FileMode.CreateNew
        /// throws if a zip with the same name exists, as with two backups in the same second.
        /// </summary>
        private static void BackupDatabase(ILogWriter applicationLog, string databasePath)
        {
            //List the files that need to be backed up
            String databaseNameWithoutExtension =  Path.GetFileNameWithoutExtension(databasePath);
            String databaseDirectory = Path.GetDirectoryName(databasePath);
            string[] extensions = new string[] { "alerts", "geonet", "log", "sensors", "settings" };

            //determine the zip file name. 
            String backupZipFileName = databaseDirectory + @"\backup-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".zip";  

            //check all the exist
            bool doBackup = File.Exists(databaseDirectory + @"\agent.id");
            foreach (var extension in extensions)
            {
                // Because of the short-circuit, once one file is missing the rest are not checked.
                doBackup = doBackup && File.Exists(databaseDirectory + @"\" + databaseNameWithoutExtension + "." + extension);
            }

            if (!doBackup)
            {
                applicationLog.AddEntry(new LogEntry(MessageLevel.Info, typeof(Conversions).FullName, "Not zipping up previous database: not all database files exist"));
                return;
            }

            //Zip it.
            using (FileStream zipToOpen = new FileStream(backupZipFileName, FileMode.CreateNew))
            using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
            {
                // agent.id is added first, then one entry per extension in list order.
                ZipOneFile(archive, databaseDirectory, "agent.id");

                foreach (var extension in extensions)
                {
                    ZipOneFile(archive, databaseDirectory, databaseNameWithoutExtension + "." + extension);
                    
                }
            }
        }

        /// <summary>
        /// Adds one file under its bare name, so the archive is flat. FileMode.Open throws if the
        /// file vanished after the existence check.
        /// </summary>
        private static void ZipOneFile(ZipArchive zipArchive, string directory, string name)
        {
            ZipArchiveEntry zipArchiveEntry = zipArchive.CreateEntry(name);
            using (Stream entryStream = zipArchiveEntry.Open())
            using (FileStream fileToCompress = new FileStream(directory + @"\" + name, FileMode.Open))
            {
                fileToCompress.CopyTo(entryStream);
            }
        }

        /// <summary>
        /// Version 0 to 1: copies each network's Enabled flag into its download schedule, sets the
        /// download and export schedules to interval type, and saves each network back.
        /// </summary>
        private static void NetworkInfoSchedule(GeoNetSqliteNetworkRepository networkInfoRepository, ILogWriter applicationLog)
        {
            foreach (IGeoNetSensorNetworkInfo networkInfo in networkInfoRepository.GetAllNetworkInfos())
            {
                networkInfo.DownloadSchedule.ScheduleEnabled = networkInfo.Enabled;
                networkInfo.DownloadSchedule.ScheduleType = ScheduleType.Interval;
                networkInfo.ExportSchedule.ScheduleType = ScheduleType.Interval;
                networkInfoRepository.UpsertNetworkInfo(networkInfo);
            }
        }

        private static void SensorCollection(GeoNetSqliteNetworkRepository networkInfoRepository, ILogWriter applicationLog)
        {
            // Version 1 to 2 delegates entirely to the repository's table check.
            networkInfoRepository.VerifySensorCollectionTable();
        }

        /// <summary>
        /// Version 2 to 3: moves the old AssignmentInfo data into the Assignment, Chart and
        /// AssignmentChart tables. The new tables are created first, so they exist even on
        /// databases that never had the old table. One Chart row is made per host and chart number
        /// pair, and each copied assignment gets a link row to its chart.
        /// </summary>
        private static void SplitAssignmentInfo(GeoNetSqliteNetworkRepository networkInfoRepository, ILogWriter applicationLog)
        {
            networkInfoRepository.CreateAssignmentTable();
	        networkInfoRepository.CreateChartTable();
	        networkInfoRepository.CreateAssignmentChartTable();
            if (!networkInfoRepository.AssignmentInfoExists())
            {
                //This database does not have the old AssignmentInfo table.
                return;
            }

            // Copies only non-deleted rows whose sensor still exists in SensorInfo. The INSERT has
            // no column list, so the selected order must match Assignment's column order.
            using (SQLiteCommand copyCommand = new SQLiteCommand("INSERT INTO Assignment SELECT Id, Deleted, SensorId, HostId, SensorKey, Start, End, CurrentlyAttached FROM AssignmentInfo " +
                "WHERE DELETED=0 AND EXISTS (SELECT SensorInfoId FROM SensorInfo WHERE SensorInfoId = AssignmentInfo.SensorId )"))
            {
                networkInfoRepository.ExecuteNonQuery(copyCommand);
            }
            // Ids that were actually copied; legacy rows the INSERT filtered out are skipped
            // below.
            var validAssigments = new HashSet<int>(networkInfoRepository.GetAllAssignments().Select(a => a.Id));
            // Keys are "NodeId-Chart", for example a host id with chart 2 gives "<host>-2", so all
            // assignments on the same host and chart number share one Chart row.
            Dictionary<String, Guid> hostChartToChartId = new Dictionary<String, Guid>();

            //Create charts and assignmentcharts
            foreach (IGeoNetSeriesAssignmentInfo seriesAssignment in networkInfoRepository.LegacyGetAssignmentInfos())
            {
                //Skip old assignments where the sensor info doesn't exist.
                if (validAssigments.Contains(seriesAssignment.Id))
                {
                    //Create a new Chart entity
                    var key = $"{seriesAssignment.NodeId}-{seriesAssignment.Chart}";
                    Guid chartId;
                    // The first assignment for a key creates the Chart row with its ChartName;
                    // later ones reuse that id, and their ChartName is not used.
                    if (hostChartToChartId.ContainsKey(key))
                    {
                        chartId = hostChartToChartId[key];
                    }
                    else
                    {
                        chartId = Guid.NewGuid();
                        hostChartToChartId[key] = chartId;

                        using (SQLiteCommand cmdChart = new SQLiteCommand($"INSERT INTO Chart (Id,  HostId,  Chart,  ChartName) VALUES (@Id, @HostId, @Chart, @ChartName)"))
                        {
                            cmdChart.Parameters.Add("@Id", System.Data.DbType.String).Value = chartId.ToString();
                            cmdChart.Parameters.Add("@HostId", System.Data.DbType.String).Value = seriesAssignment.NodeId.ToString();
                            cmdChart.Parameters.Add("@Chart", System.Data.DbType.UInt32).Value = seriesAssignment.Chart;
                            cmdChart.Parameters.Add("@ChartName", System.Data.DbType.String).Value = seriesAssignment.ChartName;
                            networkInfoRepository.ExecuteNonQuery(cmdChart);
                        }
                    }

                    //Crate a new assignmentchart
                    using (SQLiteCommand cmdChart = new SQLiteCommand($"INSERT INTO AssignmentChart (Id, AssignmentId, ChartId) VALUES(@Id, @AssignmentId, @ChartId)"))
                    {
                        // Each link row gets its own new id, while the chart id is the shared one
                        // chosen above.
                        cmdChart.Parameters.Add("@Id", System.Data.DbType.String).Value = Guid.NewGuid().ToString();
                        cmdChart.Parameters.Add("@AssignmentId", System.Data.DbType.Int32).Value = seriesAssignment.Id;
                        cmdChart.Parameters.Add("@ChartId", System.Data.DbType.String).Value = chartId.ToString();
                        networkInfoRepository.ExecuteNonQuery(cmdChart);
                    }
                    
                }
            }

            //rename the AssignmentInfo table to LegacyAssignmentInfo table.
            //This will allow a rollback.
            using (SQLiteCommand renameCommand = new SQLiteCommand("ALTER TABLE AssignmentInfo RENAME TO LegacyAssignmentInfo"))
            {
                // Runs only when the old table existed, because of the early return above; the
                // legacy rows stay in the database under the new name.
                networkInfoRepository.ExecuteNonQuery(renameCommand);
            }
        }

        /// <summary>
        /// Version 3 to 4: every existing chart gets ChartType 'series' through the column default.
        /// </summary>
        private static void AddChartType(GeoNetSqliteNetworkRepository networkInfoRepository, ILogWriter applicationLog)
        {
            using (var cmd = new SQLiteCommand("ALTER TABLE Chart ADD COLUMN ChartType TEXT NOT NULL DEFAULT 'series'"))
            {
                networkInfoRepository.ExecuteNonQuery(cmd);
            }
        }

        private static void AddColumnsToChart(GeoNetSqliteNetworkRepository networkInfoRepository, ILogWriter applicationLog)
        {
            List<SQLiteCommand> cmds = new List<SQLiteCommand>()
            {
                new SQLiteCommand("ALTER TABLE Chart ADD COLUMN MemsAxis TEXT NULL"),
                new SQLiteCommand("ALTER TABLE Chart ADD COLUMN Visible BOOLEAN NOT NULL DEFAULT 1")
            };
            // SQLite adds one column per ALTER TABLE, hence two commands. Existing rows get a null
            // MemsAxis and Visible set to 1.
            networkInfoRepository.ExecuteNonQuery(null, cmds);
        }

        /// <summary>
        /// Version 4 to 5: remaps output units for three calculation types, keyed by the current
        /// description's Id. It then rebuilds each sensor's series description from the path
        /// "ParentHostId~SensorInfoId".
        /// </summary>
        private static void  UpdateSensorInfoSeriesDescription(GeoNetSqliteNetworkRepository networkInfoRepository, ILogWriter applicationLog)
        {
            //Updates the Strain calculation unit, and Calculated Seqment Length unit, and Calculationized Inverted Torque unit in the sensor infos
            //to conform to the new gfilter units. 
            //Failed sensor infos are deleted.
            foreach(IGeoNetSensorInfo sensorInfo in networkInfoRepository.GetAllSensorInfos())
            {
                String seriesPath = $"{sensorInfo.ParentHostId}~{sensorInfo.SensorInfoId}";
                Dictionary<Calculation, Units> newUnits = new Dictionary<Calculation, Units>() { { Calculation.Inclination, Units.degrees },  { Calculation.InvertedTorque, Units.cmH2O },  { Calculation.StrainSegment, Units.degrees } };
                if (newUnits.TryGetValue(sensorInfo.SeriesDescript.Id, out Units unit))
                {
                    // Units are set before the description is rebuilt, so the factory receives the
                    // sensor with its updated units.
                    sensorInfo.OutputUnits = unit;
                }
                try
                {
                    sensorInfo.SeriesDescript = SeriesDescriptionFactory.CreateDisplayDescription(seriesPath, sensorInfo);
                    networkInfoRepository.UpsertSensorInfo(sensorInfo);
                }
                catch (Exception ex)
                {
                    applicationLog.AddEntry(new LogEntry(MessageLevel.Error, typeof(Conversions).FullName, $"UpdateSensorInfoSeriesDescription: error creating SeriesDisplayDescription, deleting sensor ${sensorInfo.SensorInfoId}"));
                    applicationLog.AddEntry(new LogEntry(MessageLevel.Error, typeof(Conversions).FullName, ex.ToString() + " " + ex.StackTrace));

                    //Delete any assignments, and potentially a chart related to the sensor that can't be deleted
                    //It will automatically be reimported later.
                    foreach(GeoNetSeriesAssignmentInfo seriesAssignment in networkInfoRepository.GetAssignmentsForSensor(sensorInfo.SensorInfoId))
                    {
                        // Assignment-chart links are removed before their assignment. The full
                        // link list is reloaded and filtered for every assignment.
                        foreach(AssignmentChart assignmentChart in networkInfoRepository.GetAllAssignmentCharts().Where(ac => ac.AssignmentId == seriesAssignment.Id))
                        {
                            networkInfoRepository.DeleteAssignmentChart(assignmentChart.Id);
                        }
                        networkInfoRepository.DeleteAssignment(seriesAssignment.Id);
                    }
                    networkInfoRepository.DeleteSensorInfo(sensorInfo.SensorInfoId);
                }
            }
        }

        /// <summary>
        /// Version 5 to 6: maps each sensor's raw data location name to the location for its host's
        /// device type. Sensors whose host is not among the non-deleted hosts, or whose name has no
        /// match, are deleted. Matched sensors get default TiltGage, Spacing and DropNumber where
        /// these are null.
        /// </summary>
        private static void SetSensorRawLocation(GeoNetSqliteNetworkRepository networkInfoRepository, ILogWriter applicationLog)
        {
            //The sensor host repo shows info for all hosts -- 
            Dictionary <Guid, ISensorHostInfo> dictHosts = networkInfoRepository.sensorHostRepository.GetAllButDeletedHostInfos().ToDictionary(h => h.HostId);

            foreach (IGeoNetSensorInfo sensor in networkInfoRepository.GetAllSensorInfos())
            {
                // A null entry in the dictionary is treated the same as a missing host.
                if (!dictHosts.TryGetValue(sensor.ParentHostId, out ISensorHostInfo hostInfo) || hostInfo == null)
                {
                    //Host not found
                    networkInfoRepository.DeleteSensorInfo(sensor.SensorInfoId);
                    continue;
                }

                string deviceType = hostInfo.DeviceType;
                string oldRawLocationName = sensor.MappingRawDataLocation.Name;
                RawDataLocation newLocationData = ChannelMaps.GetDataLocation(deviceType, oldRawLocationName);
                if (newLocationData == null)
                {
                    applicationLog.AddEntry(new LogEntry(MessageLevel.Error, "Conversion", "SetSensorRawLocation unable to find raw data location named '" + oldRawLocationName + "'. Sensor '" + sensor.Name +"' deleted."));
                    networkInfoRepository.DeleteSensorInfo(sensor.SensorInfoId);
                }
                else
                {
                    sensor.MappingRawDataLocation = newLocationData;
                    if (!sensor.TiltGage.HasValue)
                    {
                        sensor.TiltGage = GeoNetSensorInfo.DefaultTiltGage;
                    }
                    if (!sensor.Spacing.HasValue)
                    {
                        sensor.Spacing = GeoNetSensorInfo.DefaultSpacing;
                    }
                    if (!sensor.DropNumber.HasValue)
                    {
                        sensor.DropNumber = GeoNetSensorInfo.DefaultDropNumber;
                    }
                    networkInfoRepository.UpsertSensorInfo(sensor);
                }
            }
        }

        /// <summary>
        /// Version 7 to 8: creates the SensorExport table, purges hosts whose network no longer
        /// exists, then numbers sensors for export. Numbering restarts at 1 for each network. Hosts
        /// are taken by name, and each host's sensors in chart number then assignment id order.
        /// Example: hosts A with two sensors and B with one on the same network give A's sensors 1
        /// and 2 and B's sensor 3.
        /// </summary>
        public static void CreateSensorExport(GeoNetSqliteNetworkRepository networkInfoRepository, ILogWriter applicationLog)
        {
            try
            {
                // The table is created before the early return below, so even that path ends with
                // the table present.
                networkInfoRepository.CreateSensorExportTable();

                //This is needed for some of the unit tests.
                if (networkInfoRepository.sensorHostRepository == null)
                {
                    return;
                }

                // Must run before numbering, so every remaining host's NetworkId has a counter;
                // otherwise the indexer below would throw KeyNotFoundException.
                RemoveDeletedHosts(networkInfoRepository);

                //Get a list of potential input sensors
                SQLiteCommand cmd = new SQLiteCommand("SELECT A.SensorId, A.Hostid FROM Assignment A " +
                    " JOIN AssignmentChart AC ON A.Id = AC.AssignmentId " +
                    " JOIN Chart C ON C.Id = AC.ChartId " +
                    " WHERE Deleted = 0 " +
                    " ORDER BY C.Chart, A.Id");
                // Each row becomes a SensorExport with a new id, an empty network id and sequence
                // 0, which are filled in below.
                List<SensorExport> rawData = networkInfoRepository.ExecuteQuery<SensorExport>(cmd, HandleSensorExportRow);

                //Create a dictionary to store the number tracking
                Dictionary<Guid, int> lastSequenceNumber = new Dictionary<Guid, int>();
                
                foreach(IGeoNetSensorNetworkInfo ni in networkInfoRepository.GetAllNetworkInfos())
                {
                    lastSequenceNumber[ni.NetworkId] = 1;
                }

                //Go through each host
                IOrderedEnumerable<ISensorHostInfo> hosts = networkInfoRepository.sensorHostRepository.GetAllButDeletedHostInfos().OrderBy(h => h.Name);

                //HashSet of sensor ids that have been processed.
                HashSet<Guid> sensorIds = new HashSet<Guid>();
                foreach(GeoNetSensorHostInfo host in hosts)
                {
                    foreach(SensorExport sensorExport in rawData)
                    {
                        // A sensor assigned to several charts appears in several rows; only its
                        // first row in query order is numbered and saved.
                        if (sensorExport.HostId == host.HostId && !sensorIds.Contains(sensorExport.SensorId))
                        {
                            sensorExport.NetworkId = host.NetworkId;
                            // The post-increment hands out the current number and advances that
                            // network's counter.
                            sensorExport.SequenceNumber = lastSequenceNumber[host.NetworkId]++;
                            networkInfoRepository.UpsertSensorExport(sensorExport);
                            sensorIds.Add(sensorExport.SensorId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                applicationLog.AddEntry(new LogEntry(MessageLevel.Error, "Conversion", $"CreateSensorExport error on conversion: '{ex.Message}'"));
                throw;
            }
        }

        /// <summary>
        /// Permanently removes every host, including soft-deleted ones, whose NetworkId matches no
        /// existing network. Its charts, assignments and sensor infos are removed as well.
        /// </summary>
        private static void RemoveDeletedHosts(GeoNetSqliteNetworkRepository networkInfoRepository)
        {
            
            HashSet<Guid> networkIds = new HashSet<Guid>();
            foreach (IGeoNetSensorNetworkInfo networkInfo in networkInfoRepository.GetAllNetworkInfos())
            {
                networkIds.Add(networkInfo.NetworkId);
            }

            var hostInfoRepository = networkInfoRepository.sensorHostRepository;
            foreach (GeoNetSensorHostInfo host in hostInfoRepository.ReallyGetALLHostInfos())
            {
                if(!networkIds.Contains(host.NetworkId))
                {
                    //Really delete
                    hostInfoRepository.DeleteHostInfo(host.HostId);

                    //Delete charts in the deleted hosts
                    foreach(var chart in networkInfoRepository.GetAllCharts().Where(c => c.NodeId == host.HostId))
                    {
                        // Charts are removed by their NodeId before the host's assignments are
                        // deleted.
                        networkInfoRepository.DeleteChart(chart.Id);
                    }

                    //Delete assignments in the deleted hosts.
                    //This little trick deletes all assignments and cascades
                    //to assignmentchart as well due to database definitions.
                    //Using this knowledge, charts can be considered orphaned
                    //If they have no assignmentcharts.
                    SQLiteCommand assignmentCmd = new SQLiteCommand("DELETE FROM Assignment WHERE HostId = @HostId");
                    assignmentCmd.Parameters.Add("@HostId", System.Data.DbType.String).Value = host.HostId;
                    networkInfoRepository.ExecuteNonQuery(assignmentCmd);

                    //Delete sensors in the deleted hosts.
                    SQLiteCommand sensorCmd = new SQLiteCommand("DELETE FROM SensorInfo WHERE HostId = @HostId");
                    sensorCmd.Parameters.Add("@HostId", System.Data.DbType.String).Value = host.HostId;
                    networkInfoRepository.ExecuteNonQuery(sensorCmd);
                }
            }
        }

        /// <summary>
        /// Column 0 is SensorId and column 1 is HostId, matching the SELECT order in
        /// CreateSensorExport.
        /// </summary>
        private static SensorExport HandleSensorExportRow(SQLiteDataReader reader)
        {
            Guid sensorId = reader.GetGuid(0);
            Guid hostId = reader.GetGuid(1);

            return new SensorExport(Guid.NewGuid(), sensorId, hostId, Guid.Empty, 0);
        }

        /// <summary>
        /// Version 8 to 9: the valid hosts for each network are those the host repository returns
        /// for type GeoNet and that network's serial number. Export rows whose host is not among
        /// them are deleted.
        /// </summary>
        private static void RemoveDeletedNodesFromExportList(GeoNetSqliteNetworkRepository networkInfoRepository, ILogWriter applicationLog)
        {
            //Used in test scenarios.
            ISensorHostInfoRepository shRepo = networkInfoRepository.sensorHostRepository;
            if(shRepo == null)
            {
                //Do nothing.
                return;
            }

            //Go through each GeoNetNetworkInfo
            foreach(var networkInfo in networkInfoRepository.GetAllNetworkInfos())
            {
                // The set is rebuilt per network, so a host valid for one network does not keep
                // another network's rows.
                HashSet<Guid> validHostIds = new HashSet<Guid>(networkInfoRepository.sensorHostRepository.GetHostInfos(HostType.GeoNet.ToString(), networkInfo.SerialNumber.ToString()).ToList().Select(h => h.HostId));
                foreach(SensorExport sensorExport in networkInfoRepository.GetSensorsForExportByNetwork(networkInfo.NetworkId))
                {
                    if(!validHostIds.Contains(sensorExport.HostId))
                    {
                        //Delete the sensor
                        networkInfoRepository.DeleteSensorExport(sensorExport.SensorId);
                    }
                }
            }
        }

        /// <summary>
        /// Version 9 to 10: creates the Download and Project tables and gives each network its own
        /// new project. The project is named after the network, stamped with the current UTC time,
        /// and linked through ProjectId.
        /// </summary>
        public static void LC4Projects(GeoNetSqliteNetworkRepository networkInfoRepository, ILogWriter applicationLog)
        {
            try
            {
                networkInfoRepository.CreateDownloadTable();
                networkInfoRepository.CreateProjectTable();

                foreach (IGeoNetSensorNetworkInfo ni in networkInfoRepository.GetAllNetworkInfos())
                {
                    Guid projectId = Guid.NewGuid();
                    networkInfoRepository.UpsertProject(new Project() { Id = projectId, Name = ni.Name, CreatedDateTime = DateTime.UtcNow });
                    ni.ProjectId = projectId;
                    networkInfoRepository.UpsertNetworkInfo(ni);
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so the version is not advanced and the step runs again on
                // the next start.
                applicationLog.AddEntry(new LogEntry(MessageLevel.Error, "Conversion", $"LC4Projects error on conversion: '{ex.Message}'"));
                throw;
            }
        }

        /// <summary>
        /// Version 10 to 11: adds channel ids to sensor info, then converts MEMS partial raw data
        /// to observations, in that order.
        /// </summary>
        public static void MEMSPartialRawDataToObservations(GeoNetSqliteNetworkRepository networkInfoRepository, ILogWriter applicationLog)
        {
            try
            {
                networkInfoRepository.AddChannelIDsToSensorInfo();
                networkInfoRepository.ConvertMEMSPartialRawDataToObservations();
            }
            catch (Exception ex)
            {
                // As with the other steps, a failure is logged and rethrown, and the stored
                // version stays at 10.
                applicationLog.AddEntry(new LogEntry(MessageLevel.Error, "Conversion", $"MEMSPartialRawDataToObservations error on conversion: '{ex.Message}'"));
                throw;
            }
        }
    }
}
