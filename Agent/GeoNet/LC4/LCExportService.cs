/*
 * Queues LC hosts whose export is due and writes each one's readings to an export file on a timer
 * that defaults to one minute. Each pass first adds the hosts returned by
 * LCPollingService.GetScheduledHosts to a de-duplicated queue, then ExportLCHosts drains that
 * queue. For each host it builds an LCExportWriter from the host's export settings, fetches the
 * data series for the writer's range, writes the file and stamps the schedule's last completion
 * time. The queue list doubles as the lock object: AddHostToExport, RemoveHostToExport and
 * FindExportHost lock it, and the export runs only if it can take that lock at once.
 */
using System;
using Agent.Core.Settings;
using Agent.Core.SensorNetworks;
using Agent.Core.Logging;
using System.IO;
using System.Threading;
using Agent.GeoNet.General;
using System.Collections.Generic;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using System.Linq;
using Agent.GeoNet.ExportWriter;

namespace Agent.GeoNet.LC4
{
    public sealed class LCExportService : ExportServiceBase
    {
        readonly List<Guid> hostsToExport;

        private readonly ISensorHostInfoRepository _hostRepository;
        private readonly IProjectRepository _projectRepository;

        public LCExportService(ISettingsProvider settingsProvider, ILogWriter logWriter, ISensorHostInfoRepository hostRepository, IProjectRepository projectRepository)
            : base(settingsProvider)
        {
            hostsToExport = new List<Guid>();
            _projectRepository = projectRepository;
            _hostRepository = hostRepository;
            if (logWriter == null)
            {
                throw new ArgumentNullException("logWriter");
            }

            // Reads IsEnabled from settings with "True" as the default. Boolean.Parse throws
            // FormatException from the constructor if the stored value is not a boolean string.
            IsEnabled = Boolean.Parse(this.SettingsProvider.GetSetting(this.ThisClassName, "IsEnabled", true.ToString()));
        }

        public override String ThisClassName
        {
            get
            {
                return "LC4ExportService";
            }
        }

        protected override int DefaultTimerIntervalMilliseconds
        {
            get
            {
                // 60,000 ms gives one pass per minute by default.
                return 60 * 1000;
            }
        }

        protected override void DoWorkOnTimer()
        {
            // A failure while gathering scheduled hosts is logged, and the export still runs over
            // whatever is already queued.
            try
            {
                foreach (Guid host in LCPollingService.GetScheduledHosts(_projectRepository, _hostRepository, true))
                {
                    AddHostToExport(host);
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Error, ThisClassName, String.Format("DoWorkOnTimer: Exception: '{0}'", ex));
            }

            ExportLCHosts();
        }

        private void ExportLCHosts()
        {
            // TryEnter does not wait. If another thread holds the queue lock, this pass skips
            // exporting and queued hosts wait for a later pass. While the export holds the lock,
            // callers of AddHostToExport block until it finishes.
            if (Monitor.TryEnter(hostsToExport))
            {
                // Tracks the host being processed so the catch can drop just that host from the
                // queue.
                Guid? hostKey = null;
                try
                {
                    foreach (var hostId in hostsToExport)
                    {
                        hostKey = hostId;
                        LCSensorHostInfo host = (LCSensorHostInfo)SensorHostInfoRepository.GetHostInfo(hostId);

                        // The lambda reads ProjectId.Value, which throws if the host has no
                        // project id and any project exists. A missing project yields an empty
                        // project name.
                        Project hostProject =
                            _projectRepository.GetAllProjects().Where(p => p.Id == host.ProjectId.Value).FirstOrDefault();
                       
                        var writer = new LCExportWriter(hostProject != null ? hostProject.Name : "", host, (int)host.LogInterval.SingleIntervalSeconds, host.ExportMetaData, host.ExportHeaders,
                            host.ExportFileFormat, host.ExportDateFormat, host.ExportTimeFormat, host.ExportFieldSeparator,
                            host.ExportQuotes, GetExportPath(host), true);

                        ExportLC(host, writer);

                        // Host info is read again after the export, so LastCompletionTime is set
                        // on a freshly loaded copy rather than on the one read before writing.
                        host = (LCSensorHostInfo)SensorHostInfoRepository.GetHostInfo(hostId);
                        host.ExportSchedule.LastCompletionTime = DateTime.UtcNow;
                        
                        _hostRepository.UpsertHostInfo(host);
                    }
                    // The queue is cleared only after every host has been exported.
                    hostsToExport.Clear();
                }
                catch (Exception ex)
                {
                    // On failure only the failing host is removed; hosts exported earlier in this
                    // pass stay queued and are exported again on the next pass.
                    if (hostKey.HasValue)
                    {
                        // RemoveHostToExport locks the same object that is already held here,
                        // which works because Monitor locks are reentrant for the owning thread.
                        RemoveHostToExport(hostKey.Value);
                    }
                    ApplicationLog.UseGlobalLogger(new LogEntry(MessageLevel.Error, ThisClassName, (ex.Message + "\n" + ex.StackTrace)));
                } finally
                {
                    Monitor.Exit(hostsToExport);
                }
            }
        }

        private String GetExportPath(LCSensorHostInfo host)
        {
            // The extension is the format name in lower case. A host named "Site1" with CSV gets
            // "Site1.csv", and with VDV gets "Site1.dat". The default export directory is used
            // when the host has no export path.
            var ext = host.ExportFileFormat.ToString().ToLower();
            if (host.ExportFileFormat == LCExportService.FileFormat.VDV)
            {
                // they don't want vdv extension
                ext = "dat";
            }
            var filename = host.Name + "." + ext;
            return Path.Combine(host.ExportPath ?? ExportServiceBase.DefaultExportDirectoryPath(), filename);
        }

        private void ExportLC(ISensorHostInfo host, LCExportWriter writer)
        {
            var dataSeries = GetDataSeriesForRange(host, writer.Start, writer.Stop).ToList();
            // If the writer rejects the series, the series is fetched again using writer.Start and
            // writer.Stop as they stand after validation.
            if (!writer.ValidateFile(dataSeries))
            {
                dataSeries = GetDataSeriesForRange(host, writer.Start, writer.Stop).ToList();
            }

            writer.WriteDataFile(dataSeries);
        }

        public void AddHostToExport(Guid hostId)
        {
            lock (hostsToExport)
            {
                // Duplicate ids are ignored, so a host that is scheduled on several passes is
                // queued only once.
                if (!hostsToExport.Any(h => h == hostId))
                {
                    hostsToExport.Add(hostId);
                }
            }
        }

        public void RemoveHostToExport(Guid hostId)
        {
            lock (hostsToExport)
            {
                // Removes the first matching entry; ids that are not queued are ignored.
                var index = hostsToExport.FindIndex(h => h == hostId);
                if (index >= 0)
                {
                    hostsToExport.RemoveAt(index);
                }
            }
        }

        public bool FindExportHost(Guid hostId)
        {
            lock (hostsToExport)
            {
                return hostsToExport.Contains(hostId);
            }
        }

        public void FireNow()
        {
            FireTimerNow();
        }

        /// <summary>
        /// Each list pairs an option value with its display text. DateFormatList covers all five
        /// DateFormat values, and TimeFormatList covers both TimeFormat values.
        /// </summary>
        public static List<Tuple<DateFormat, String>> DateFormatList = new List<Tuple<DateFormat, String>>
        {
            new Tuple<DateFormat, String>(DateFormat.YEAR_MON_DAY, "Year, Month, Day"),
            new Tuple<DateFormat, String>(DateFormat.YEAR_DOY, "Year, Day of year"),
            new Tuple<DateFormat, String>(DateFormat.SERIAL, "Serial Date"),
            new Tuple<DateFormat, String>(DateFormat.SERIAL_X, "Serial Date (Excel)"),
            new Tuple<DateFormat, String>(DateFormat.ISO, "YYYY-MM-DD HH:MM:SS")
        };

        public static List<Tuple<TimeFormat, String>> TimeFormatList = new List<Tuple<TimeFormat, String>>
        {
            new Tuple<TimeFormat, String>(TimeFormat.HHCommaMM, "HH,MM"),
            new Tuple<TimeFormat, String>(TimeFormat.HHMM, "HHMM")
        };

        public static List<Tuple<String, String>> SeparatorList = new List<Tuple<String, String>>
        {
            new Tuple<String, String>(",", "Comma"),
            new Tuple<String, String>(";", "Semicolon"),
            new Tuple<String, String>("\t", "Tab")
        };

        /// <summary>
        /// GetExportPath uses these names as the file extension, except that VDV is mapped to
        /// "dat".
        /// </summary>
        public enum FileFormat
        {
            CSV = 0,
            DAT = 1,
            TXT = 2,
            VDV = 3
        }

        public enum DateFormat
        {
            YEAR_MON_DAY = 0,
            YEAR_DOY = 1,
            SERIAL = 2,
            SERIAL_X = 3,
            ISO = 4
        }

        public enum TimeFormat
        {
            HHCommaMM = 0,
            HHMM = 1
        }
    }
}
