/*
 * Exports each sensor network's readings to a per-network data file on a timer, and can also build
 * a one-off export for a date range into a memory stream. On each tick ExportNetworks takes the
 * shared lock and walks the network services that have an export schedule. For each one it either
 * appends readings newer than the file's last record or, when the readings tracker reports that
 * older readings are missing, rebuilds the whole file and archives the old one as a time-coded
 * .bad.zip. ExportNetworkDataForRange and ExportHosts gather each host's series, keep only those
 * mapped to an exported sensor, order them and pass them to the writer. _syncLock keeps scheduled
 * and on-demand exports from running at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Agent.Core.Logging;
using Agent.Core.Misc;
using Agent.Core.Settings;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.ExportWriter;
using Agent.GeoNet.General;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Api.SeriesDescriptors;

namespace Agent.GeoNet
{
    /// <summary>
    /// Timer-driven export service whose repositories, timer and ServiceBus come from
    /// ExportServiceBase.
    /// </summary>
    public sealed class GeoNetExportService : ExportServiceBase
    {
        /// <summary>
        /// Source of the stored per-network export settings; it is re-read on each run rather than
        /// relying on the service's cached copy.
        /// </summary>
        private readonly IGeoNetSensorNetworkInfoRepository _geoNetworkInfoRepository;
        /// <summary>
        /// Held by both ExportNetworks and BuildNetworkExportData, so writer use and tracker state
        /// are never touched by two exports at once.
        /// </summary>
        private readonly object _syncLock;
        /// <summary>
        /// Created on the first export run and kept for later runs, so what it has recorded about
        /// each network's file carries over between ticks.
        /// </summary>
        private ExportReadingsTracker _readingsTracker;

        /// <summary>
        /// Result of BuildNetworkExportData; each call replaces the previous stream.
        /// </summary>
        public Stream FileContentsStream { get; set; }

        private ILogWriter LogWriter { get; }

        /// <summary>
        /// Local time to the second, year first, so archive names sort by age; DeleteOldBadFiles'
        /// regex expects exactly this layout.
        /// </summary>
        private static string BuildTimeCodeString()
        {
            return DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
        }

        public GeoNetExportService(ISettingsProvider settingsProvider, ILogWriter logWriter, IGeoNetSensorNetworkInfoRepository geoNetworkInfoRepository) : base(settingsProvider)
        {
            _syncLock = new object();
            _geoNetworkInfoRepository = geoNetworkInfoRepository;
            if (logWriter == null)
            {
                throw new ArgumentNullException(nameof(logWriter));
            }
            LogWriter = logWriter;
            // A missing setting defaults to enabled; text that is not "true" or "false" makes
            // Boolean.Parse throw here.
            IsEnabled = Boolean.Parse(SettingsProvider.GetSetting(ThisClassName, "IsEnabled", true.ToString()));
        }

        public override string ThisClassName => "GeoNetExportService";

        /// <summary>
        /// One-minute poll; whether a network actually exports is decided by its schedule in
        /// ExportNetworks.
        /// </summary>
        protected override int DefaultTimerIntervalMilliseconds => 60000;

        protected override void DoWorkOnTimer()
        {
            ExportNetworks();
        }

        private string BuildDefaultFileName(string networkName)
        {
            return networkName + ".dat";
        }

        private string BuildDefaultExportPath(string networkName)
        {
            return Path.Combine(DefaultExportDirectoryPath(), BuildDefaultFileName(networkName));
        }

        private void ExportNetworks()
        {
            lock (_syncLock)
            {
                if (_readingsTracker == null)
                {
                    _readingsTracker = new ExportReadingsTracker(SensorInfoRepository, ReadingRepository);
                }

                // Filters on the service's cached schedule, but the decision to run uses the
                // freshly loaded copy below.
                foreach (var networkService in ServiceBus.GetServices<GeoNetSensorNetworkService>().Where(o => o.NetworkInfo.ExportSchedule != null))
                {
                    var networkInfo = _geoNetworkInfoRepository.GetNetworkInfo(networkService.NetworkInfo.NetworkId);
                    if (!networkInfo.ExportSchedule.ScheduleEnabled)
                    {
                        continue;
                    }
                    var scheduler = new GeoNetScheduler(networkInfo.ExportSchedule, networkInfo.TimezoneId);
                    // The scheduler gets UTC now and the network's time zone to decide whether a
                    // run is due.
                    if (!scheduler.IsTimeToExecute(DateTime.UtcNow))
                    {
                        continue;
                    }

                    // Declared outside the try so the catch can archive whatever path had been
                    // worked out before the failure.
                    var exportPath = string.Empty;
                    LogWriter.AddEntry(new LogEntry(MessageLevel.Debug, ThisClassName, "running export service on " + networkInfo.Name));

                    try
                    {
                        // With no configured folder the default export directory is used; an empty
                        // string makes Path.Combine return just the file name.
                        if (networkInfo.ExportPath == null)
                        {
                            exportPath = BuildDefaultExportPath(networkInfo.Name);
                        }
                        else
                        {
                            exportPath = Path.Combine(networkInfo.ExportPath, BuildDefaultFileName(networkInfo.Name));
                        }

                        var exportWriter = new GeoNetExportWriter(networkInfo.ExportQuotes, exportPath, true, DateTime.MinValue, DateTime.MaxValue, networkInfo.TimezoneId);
                        // The last record's time is read from the existing file in the network's
                        // zone and converted to UTC, so it can be compared with stored readings.
                        var dtUtc = PortalTimeZoneUtil.TZtoUtc(exportWriter.LastRecordDateTime(), PortalTimeZoneUtil.ReturnPortalTimezone(networkInfo.TimezoneId));

                        // The new file is written to a temp path first, so the old file remains
                        // until a complete replacement exists. MoveExportFile then removes the old
                        // file, which File.Move needs because it will not overwrite.
                        if (_readingsTracker.ExportFileIsMissingReadings(networkInfo.NetworkId, exportPath, dtUtc))
                        {
                            // old readings have arrived so build a new file
                            var outputFilePath = Path.GetTempFileName();
                            exportWriter.filePath = outputFilePath;
                            exportWriter.Start = DateTime.MinValue;
                            ExportNetworkDataForRange(networkInfo, exportWriter);

                            MoveExportFile(networkInfo.NetworkId, exportPath, "Old data has been received so created new export file");

                            File.Move(outputFilePath, exportPath);
                        }
                        else
                        {
                            // Normal case: append only readings from the last written record
                            // onward.
                            exportWriter.Start = dtUtc;
                            ExportNetworkDataForRange(networkInfo, exportWriter);
                        }

                        _readingsTracker.UpdateEntry(networkInfo.NetworkId, exportPath);

                        // Reloaded after the export so that only the completion time is changed on
                        // the latest stored copy.
                        networkInfo = _geoNetworkInfoRepository.GetNetworkInfo(networkService.NetworkInfo.NetworkId);
                        networkInfo.ExportSchedule.LastCompletionTime = DateTime.UtcNow;
                        _geoNetworkInfoRepository.UpsertNetworkInfo(networkInfo);
                    }
                    catch (Exception e)
                    {
                        // Any failure logs the full exception, clears the tracker entry and
                        // archives the file as bad.
                        MoveExportFile(networkInfo.NetworkId, exportPath, "Could not export " + exportPath + ": " + e.ToString());
                    }
                }

            }
        }

        /// <summary>
        /// Archive the suspected bad file, also delete old bad files
        /// </summary>
        private void MoveExportFile(Guid networkId, string exportPath, string message)
        {
            LogWriter.AddEntry(new LogEntry(MessageLevel.Warning, ThisClassName, message));
            // Clearing the entry drops what the tracker recorded for this network, so the next run
            // no longer relies on it.
            _readingsTracker.ClearEntry(networkId);

            // Pruning runs before the new archive is added, so up to 20 older archives plus this
            // one remain.
            DeleteOldBadFiles(exportPath);

            if (File.Exists(exportPath))
            {
                // For example, "Net1.dat" becomes "Net1.dat_" followed by the time code and
                // ".bad.zip".
                var keepFilePath = exportPath + "_" + BuildTimeCodeString() + ".bad.zip";
                var filenameInZip = Path.GetFileName(exportPath);

                using (var zipArchive = ZipFile.Open(keepFilePath, ZipArchiveMode.Create))
                {
                    zipArchive.CreateEntryFromFile(exportPath, filenameInZip);
                }

                // The original is deleted only after the zip has been disposed and written.
                File.Delete(exportPath);
            }

        }

        /// <summary>
        /// The 'bad' files can take a lot of space.
        /// Keep the 20 newest and delete the rest.
        /// </summary>
        private void DeleteOldBadFiles(string exportPath)
        {
            string folder = Path.GetDirectoryName(exportPath);
            string filename = Path.GetFileName(exportPath);
            // A bare file name has no folder, so nothing is searched or deleted.
            if (String.IsNullOrEmpty(folder))
            {
                return;
            }

            // Because the time code is year-first with fixed-width fields, a descending string
            // sort lists the newest first; Skip(20) leaves only the older ones.
            IEnumerable<string> badFiles = Directory.EnumerateFiles(folder, filename + "*.bad.zip", SearchOption.TopDirectoryOnly).OrderByDescending(p => p).Skip(20);
            foreach (var badFile in badFiles)
            {
                if (Regex.Match(badFile, @".*\d\d\d\d\-\d\d\-\d\d\-\d\d\-\d\d\-\d\d\.bad\.zip$").Success)  // extra check to make sure we don't delete the miscellaneous backup file or others in the folder
                {
                    try
                    {
                        ApplicationLog.UseGlobalLogger(MessageLevel.Debug2, ThisClassName, "Export DeleteOldBadFiles: Deleting old 'bad' file '" + badFile + "'");
                        File.Delete(badFile);
                    }
                    catch (Exception e)
                    {
                        // A failed delete is logged and the loop moves on to the remaining files.
                        ApplicationLog.UseGlobalLogger(MessageLevel.Error, ThisClassName, "Export DeleteOldBadFiles: Exception trying to delete 'bad' file '" + badFile + "': " + e.Message);
                    }
                }
            }

        }

        /// <summary>
        /// On-demand export for an explicit range: writes to a temp file, loads it into
        /// FileContentsStream and always deletes the temp file.
        /// </summary>
        public void BuildNetworkExportData(IGeoNetSensorNetworkInfo networkInfo, DateTime start, DateTime stop)
        {
            lock (_syncLock)
            {
                var exportPath = Path.GetTempFileName();
                try
                {
                    var exportWriter = new GeoNetExportWriter(networkInfo.ExportQuotes, exportPath, false, start, stop, networkInfo.TimezoneId);
                    ExportNetworkDataForRange(networkInfo, exportWriter);
                    var fi = new FileInfo(exportPath) { Attributes = FileAttributes.Temporary };
                    // Caps the read at int.MaxValue, the most a char array can be asked to hold
                    // here.
                    int bytesNeeded = fi.Length > int.MaxValue ? int.MaxValue : (int)fi.Length;
                    using (var streamReader = new StreamReader(exportPath))
                    {
                        // Only for files over that cap: it seeks so that the last bytesNeeded
                        // bytes are read.
                        if (streamReader.BaseStream.Length > bytesNeeded)
                        {
                            streamReader.BaseStream.Seek(-bytesNeeded, SeekOrigin.End);
                        }

                        var data = new char[bytesNeeded];
                        // Read counts chars, not bytes, so with multibyte text fewer chars than the
                        // buffer holds come back; only those are encoded.
                        var charsRead = streamReader.Read(data, 0, data.Length);
                        // The chars read are re-encoded as UTF-8 for the stream.
                        FileContentsStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(data, 0, charsRead));
                    }
                    // Completes the host progress count that ExportHosts stops one short of.
                    ++HostsExportedSoFar;
                }
                finally
                {
                    if (File.Exists(exportPath))
                    {
                        File.Delete(exportPath);
                    }
                }
            }
        }

        private void ExportNetworkDataForRange(IGeoNetSensorNetworkInfo networkInfo, GeoNetExportWriter exportWriter)
        {
            // A null network produces no output, and the writer is never called.
            if (networkInfo == null)
            {
                return;
            }

            // Hosts are taken in name order.
            var hosts = SensorHostInfoRepository.GetNodeInfos(networkInfo).OrderBy(n => n.Name).ToList();
            var sensorExports = SensorInfoRepository.GetSensorsForExportByNetwork(networkInfo.NetworkId);
            ExportHosts(exportWriter, hosts, sensorExports);
        }

        private void ExportHosts(GeoNetExportWriter exportWriter, List<ISensorHostInfo> geoNetSensorHostInfos, List<SensorExport> sensorExports)
        {
            var seriesHistories = new List<DataSeries>();

            foreach (var geoNetSensorHostInfo in geoNetSensorHostInfos)
            {
                // Progress counter per host, capped at one below the total. For example, with 5
                // hosts it stops at 4 and the caller's final increment makes it 5.
                if (HostsExportedSoFar < NumberOfHostsToExport - 1u)
                {
                    ++HostsExportedSoFar;
                }

                var hostSeries = GetDataSeriesForRange(geoNetSensorHostInfo, exportWriter.Start, exportWriter.Stop);

                foreach (var series in hostSeries)
                {
                    // The host serial number must be numeric, or uint.Parse throws and the whole
                    // export fails.
                    series.NodeSerialNumber = uint.Parse(geoNetSensorHostInfo.SerialNumber);
                }

                seriesHistories.AddRange(hostSeries);
            }

            var assignments = SeriesAssignmentRepository.GetAllAssignments();
            // Each SensorId may appear once; a duplicate makes ToDictionary throw.
            var sensorIdtoSequence = sensorExports.ToDictionary(se => se.SensorId, se => se.SequenceNumber);
            // Assignments whose sensor is not exported map to -1 so the filter below drops them.
            var assignmentIdtoSequence = assignments.ToDictionary(a => a.Id,
                a => sensorIdtoSequence.ContainsKey(a.SensorId) ? sensorIdtoSequence[a.SensorId] : -1);

            // Keeps only series with a sequence number of at least 0 and orders them by it, with
            // ties broken by series Id. For example, sequences 2, 1, 1 are written as the two 1s
            // (lower Id first) and then the 2.
            seriesHistories = seriesHistories
                .Where(s => assignmentIdtoSequence.ContainsKey(s.Id) &&
                            assignmentIdtoSequence[s.Id] >= 0)
                .OrderBy(s => assignmentIdtoSequence[s.Id])
                .ThenBy(s => s.Id).ToList();

            exportWriter.WriteDataFile(seriesHistories);
        }

        /// <summary>
        /// Finds the first series whose descriptor is Calculation.ArrayNumber; with none, nothing
        /// changes. Otherwise every timestamp where it holds array number 0 is removed from all
        /// series, including that one.
        /// </summary>
        private void RemoveZeroArrayData(DataSeries[] history)
        {
            int series;
            for (series = 0; series < history.Length; ++series)
            {
                if (history[series].Descriptor.Id == Calculation.ArrayNumber)
                {
                    break;
                }
            }
            if (series >= history.Length)
            {
                return;
            }
            var zeroArrayTimes = history[series].History.Where(h => h.ArrayNumber == 0).Select(h => h.TimeStamp).ToList();

            foreach (var s in history)
            {
                s.History.RemoveAll(d => zeroArrayTimes.Contains(d.TimeStamp));
            }

        }


        public static string GetUncPath(string filePath)
        {
            // A path that is already in UNC form is returned unchanged.
            if (filePath.StartsWith(@"\\")) return filePath;

            var pathRoot = Path.GetPathRoot(filePath);

            var info = new DriveInfo(pathRoot);
            // Only network drives, or drives with no root directory, are looked up; other drives
            // return the path as given.
            if (info.DriveType != DriveType.Network && info.DriveType != DriveType.NoRootDirectory) return filePath;

            // root is the drive letter with its colon, such as "Z:"; drive is only the letter,
            // which names the registry subkey.
            var root = Path.GetPathRoot(filePath).Substring(0, 2);
            var drive = Path.GetPathRoot(filePath).Substring(0, 1);
            var path = string.Copy(filePath);
            using (var baseKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Network"))
            {
                if (baseKey != null)
                {
                    var driveKey = baseKey.OpenSubKey(drive);
                    if (driveKey != null)
                    {
                        var mapedPath = (string)driveKey.GetValue("RemotePath");
                        if (!string.IsNullOrEmpty(mapedPath))
                        {
                            // For example, "Z:\data\a.dat" with a RemotePath of "\\srv\share"
                            // becomes "\\srv\share\data\a.dat".
                            path = filePath.Replace(root, mapedPath);
                        }
                    }
                }
            }

            return path;
        }
    }
}
