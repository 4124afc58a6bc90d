/*
 * Polls LC2 and LC4 hosts whose download schedule is due, on a timer. Each tick, unless an LC2
 * listener is active, it queues an LCHostReader for each due host not yet queued, then calls
 * GetReading once on every queued reader. Readers that report being caught up are removed, as is a
 * reader that throws, and removal stamps the host's DownloadSchedule.LastCompletionTime. The
 * hostsToPoll list is the shared state and its lock serializes adding, removing, finding and
 * polling; while any host is queued the timer runs every second, otherwise at the configured
 * interval.
 */
using Agent.Core.Application;
using Agent.Core.Logging;
using Agent.Core.Settings;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.General;
using GK_LC_Lib.SimplifiedComm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Agent.GeoNet.LC4
{
    public  class LCPollingService : SensorPollingServiceBase<LCSensorHostInfo> 
    {
        #region properties and contructors / privates
        private readonly IGeonetSensorInfoRepository _sensorRepository;
        private readonly IProjectRepository _projectRepository;
        private readonly IDownloadRepository _downloadRepository;
        private readonly ISensorHostInfoRepository _hostRepository;
        private readonly ISensorHostReadingRepository _readingRepository;
        private readonly IGeoNetSeriesAssignmentInfoRepository _assignmentRepository;

        private int _numberOfHostsToPoll;

        /// <summary>
        /// Gathers LC2 and LC4 hosts of every project and returns the ids whose enabled schedule,
        /// export or download as chosen, is due now in the local time zone.
        /// </summary>
        public static List<Guid> GetScheduledHosts(IProjectRepository projectRepository, ISensorHostInfoRepository hostRepository, bool useExportSchedule)
        {
            var ids = new List<Guid>();
            foreach (Project project in projectRepository.GetAllProjects())
            {
                foreach (ISensorHostInfo host in hostRepository.GetHostInfos(HostType.LC2.ToString(), null, project.Id).Concat(hostRepository.GetHostInfos(HostType.LC4.ToString(), null, project.Id)).ToList())
                {
                    // The type is checked again before the cast to LCSensorHostInfo.
                    if (host.HostType == HostType.LC2.ToString() || host.HostType == HostType.LC4.ToString())
                    {
                        var lc = (LCSensorHostInfo)host;
                        Schedule schedule = useExportSchedule ? lc.ExportSchedule : lc.DownloadSchedule;
                        if (schedule != null && schedule.ScheduleEnabled)
                        {
                            var scheduler = new GeoNetScheduler(schedule, TimeZoneInfo.Local.Id);
                            if (scheduler.IsTimeToExecute(DateTime.UtcNow))
                                ids.Add(lc.HostId);
                        }
                    }
                }
            }
            return ids;
        }


        /// <summary>
        /// Also serves as the monitor that keeps only one thread in PollLCHosts or in the add,
        /// remove and find methods.
        /// </summary>
        private readonly List<LCHostReader> hostsToPoll = new List<LCHostReader>();

        public LCPollingService(ISettingsProvider settingsProvider, ILogWriter logWriter, Action<Exception> handleException, IApplicationWatchdog applicationWatchdog,
                                  IApplicationSemaphoreService applicationSemaphoreService, IProjectRepository projectRepository, IDownloadRepository downloadRepository,
                                  ISensorHostInfoRepository hostRepository, ISensorHostReadingRepository readingRepository, IGeoNetSeriesAssignmentInfoRepository assignmentRepository,
                                  IGeonetSensorInfoRepository sensorRepository)
                               : base(settingsProvider, logWriter, handleException, applicationWatchdog, applicationSemaphoreService)
        {
            IsEnabled = true;
            _projectRepository = projectRepository;
            _downloadRepository = downloadRepository;
            _hostRepository = hostRepository;
            _readingRepository = readingRepository;
            _assignmentRepository = assignmentRepository;
            _sensorRepository = sensorRepository;
            _numberOfHostsToPoll = 0;
        }
        #endregion

        protected override void ServiceBus_InitializedComplete()
        {
            // Runs a first poll as soon as service bus initialization completes.
            FireTimerNow();
            base.ServiceBus_InitializedComplete();
        }


        protected override void DoWorkOnTimer()
        {
            try
            {
                if (LC2Listener.HaveCurrentListener())
                {
                    ApplicationLog.UseGlobalLogger(MessageLevel.Trace, ThisClassName, "DoWorkOnTimer: LC2Listener.HaveCurrentListener is true, skipping polling");
                    // Returning here skips PollLCHosts as well, so queued hosts wait while a
                    // listener exists.
                    return;
                }

                List<Guid> hostIds = GetScheduledHosts(_projectRepository, _hostRepository, useExportSchedule: false);

                foreach (Guid hostId in hostIds)
                    AddHostToPoll(hostId);
            }
            catch (Exception ex)
            {
                // A failure while finding or queuing hosts is only logged; hosts already queued
                // are still polled.
                ApplicationLog.UseGlobalLogger(MessageLevel.Error, ThisClassName, $"DoWorkOnTimer: Exception: '{ex}'");
            }

            PollLCHosts();
        }

        void PollLCHosts()
        {
            // If another thread holds the list, this tick is skipped instead of waiting; the
            // monitor is reentrant, so the nested locks in RemoveHostToPoll still succeed on this
            // thread.
            if (!Monitor.TryEnter(hostsToPoll))
                return;

            Guid? currentHostId = null;
            try
            {
                if (hostsToPoll.Count > 0)
                    ApplicationLog.UseGlobalLogger(MessageLevel.Trace, ThisClassName, $"PollLCHosts: {hostsToPoll.Count} LC2s to poll");

                var deleteList = new List<Guid>();
                foreach (LCHostReader lcHostReader in hostsToPoll)
                {
                    currentHostId = lcHostReader.HostInfo.HostId;

                    if (lcHostReader.GetReading(firstHost: true))
                        deleteList.Add(lcHostReader.HostInfo.HostId);

                    // firstDownload stays true for the reader's lifetime, so start dates are
                    // updated on every poll until the host is removed.
                    if (lcHostReader.firstDownload)
                    {
                        UpdateHostSensorStartDates(lcHostReader.HostInfo.HostId);
                    }
                }

                // Removal waits until after the loop because the list cannot change during
                // foreach.
                foreach (var host in deleteList)
                    RemoveHostToPoll(host);

                deleteList.Clear();
            }
            catch (Exception ex)
            {
                // The failing host is removed; readers after it in the list are not polled on this
                // tick.
                if (currentHostId != null)
                    RemoveHostToPoll(currentHostId.Value);

                HandleException(ex);
            }
            finally
            {
                // Runs in finally so the interval follows the queue size even after an exception.
                UpdateTimerInterval();
                Monitor.Exit(hostsToPoll);
            }
        }

        private void UpdateTimerInterval()
        {
            // Queued hosts get a 1000 ms period; an empty queue returns to TimerIntervalSetting,
            // and the timer is reset only when the period changes.
            int tempTimerIntervalMilliseconds = _numberOfHostsToPoll > 0 ? 1000 : TimerIntervalSetting;
            if (CurrentTimerPeriod != tempTimerIntervalMilliseconds)
                ResetTimerInterval(tempTimerIntervalMilliseconds, tempTimerIntervalMilliseconds);
        }


        void UpdateHostSensorStartDates(Guid hostId)
        {
            // With no stored reading for the node there is no date to use, so nothing changes.
            var firstReading = _readingRepository.GetFirstNodeReading<LCDataReading>(hostId);
            if (firstReading == null)
                return;

            DateTime firstReadingTime = firstReading.Time;

            var assigmentForNode = _assignmentRepository.GetAllAssignments().Where(a => a.NodeId == hostId).ToList();

            foreach (var assignment in assigmentForNode)
            {
                // An assignment counts only if no other assignment on this node has the same
                // SensorId; with two assignments for one sensor, both are skipped.
                bool isCurrentAssignment = !assigmentForNode.Exists(a => a.Id != assignment.Id && a.SensorId == assignment.SensorId);

                if (!isCurrentAssignment)
                    continue;


                if (assignment.StartDate > firstReadingTime)
                {
                    // One minute earlier so the first reading falls after the start date.
                    assignment.StartDate = firstReadingTime.AddMinutes(-1);
                }
                // Upserted even when the start date was not moved.
                _assignmentRepository.UpsertAssignment(assignment);
            }

        }





        public void AddHostToPoll(Guid hostId)
        {
            lock (hostsToPoll)
            {
                LCSensorHostInfo hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
                if (hostInfo == null)
                {
                    ApplicationLog.UseGlobalLogger(new LogEntry(MessageLevel.Error, ThisClassName + ".AddHostToPoll", string.Format("LCPollingService AddHostToPoll: host not found: '{0}'", hostId)));
                    return;
                }

                // A host already queued is not added again; _numberOfHostsToPoll tracks the list's
                // count.
                if (!hostsToPoll.Any(h => h.HostInfo.HostId == hostId))
                {
                    hostsToPoll.Add(new LCHostReader(_readingRepository, _downloadRepository, _sensorRepository, hostInfo));
                    _numberOfHostsToPoll += 1;
                }
            }
        }

        public void RemoveHostToPoll(Guid hostId)
        {
            lock (hostsToPoll)
            {
                int index = this.hostsToPoll.FindIndex(h => h.HostInfo.HostId == hostId);
                if (index >= 0)
                {
                    hostsToPoll.RemoveAt(index);
                    _numberOfHostsToPoll -= 1;
                    LCSensorHostInfo lcSensorHostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
                    // The host is reloaded and its DownloadSchedule.LastCompletionTime stamped
                    // before saving.
                    lcSensorHostInfo .DownloadSchedule.LastCompletionTime = DateTime.UtcNow;
                    _hostRepository.UpsertHostInfo(lcSensorHostInfo);
                }
            }
        }
        public LCHostReader FindReader(Guid hostId)
        {
            lock (hostsToPoll)
            {
                // Returns null when the host is not queued.
                return hostsToPoll.FirstOrDefault(h => h.HostInfo.HostId == hostId);
            }
        }

        public void FireNow()
        {
            FireTimerNow();
        }
        #region override
        public override string ThisClassName
        {
            get { return "Agent.GeoNet.LC4.LCPollingService"; }
        }

        protected override int DefaultTimerIntervalMilliseconds
        {
            // Used as the timer period when no hosts are queued, unless settings give another
            // value.
            get { return 10000; }
        }

        protected override int DefaultMaxPollAttempts
        {
            get { return 3; }
        }

        protected override bool DefaultUseSameTimeForAllReadings
        {
            get { return false; }
        }
        #endregion override
    }
}
