using Agent.Core.Application;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using Agent.Core.Settings;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Agent.GeoNet
{
    /// <summary>
    /// Timer-driven poller for GeoNet networks. Each tick takes the registered network services
    /// whose TimeToPoll is true and polls them in parallel. A network is refreshed first when
    /// discovery is requested or it has no hosts. Afterwards the repository, if present, stores
    /// each polled network's last download completion time. Refresh interval, retry count and
    /// periodic refresh are read from settings on each access, with defaults defined here.
    /// </summary>
    public class GeoNetSensorPollingService : SensorPollingServiceBase<GeoNetSensorHostInfo>
    {
        private readonly IGeoNetSensorNetworkInfoRepository _geoNetworkInfoRepository;
        private readonly LoggingSummarizer summarizeNetworksToPoll;
        public int NetworksFiltered;

        public GeoNetSensorPollingService(
            ISettingsProvider settingsProvider,
            ILogWriter logWriter,
            Action<Exception> handleException,
            IApplicationWatchdog applicationWatchdog,
            IApplicationSemaphoreService applicationSemaphoreService,
            IGeoNetSensorNetworkInfoRepository geoNetworkInfoRepository
        ) : base(settingsProvider, logWriter, handleException, applicationWatchdog, applicationSemaphoreService)
        {
            IsEnabled = true;
            _geoNetworkInfoRepository = geoNetworkInfoRepository;
            summarizeNetworksToPoll = new LoggingSummarizer(60, logWriter);
        }

        /// <summary>
        /// Firing the timer before the base handler makes the first poll start at once instead of
        /// after a full timer interval.
        /// </summary>
        protected override void ServiceBus_InitializedComplete()
        {
            //We want to immediately run our first poll.
            FireTimerNow();
            base.ServiceBus_InitializedComplete();
        }

        protected override void DoWorkOnTimer()
        {
            PollSensorNetworks();
        }

        protected void PollSensorNetworks()
        {
            var networkList = ServiceBus.GetServices<ISensorNetworkService<GeoNetSensorHostInfo>>();
            // Every registered service is cast to GeoNetSensorNetworkService, so any other
            // implementation throws InvalidCastException here.
            var networksToPoll = networkList.Select(network => new { network })
                .Where(a => ((GeoNetSensorNetworkService)a.network).TimeToPoll)
                .Select(o => o.network)
                .ToList();

            // Number of networks skipped on this tick because they were not due.
            NetworksFiltered = networkList.Count() - networksToPoll.Count;

            summarizeNetworksToPoll.Log(
                new LogEntry(MessageLevel.Verbose, ThisClassName,
                    $"Version {Assembly.GetExecutingAssembly().GetName().Version}. {networksToPoll.Count} of {networkList.Count} networks to poll"));

            PollSensorNetworkList(networksToPoll);

            // Without a repository the poll still runs; only the persisting of poll times is
            // skipped.
            if (_geoNetworkInfoRepository == null)
                return;
            foreach (var sensorNetwork in networksToPoll)
            {
                var service = (GeoNetSensorNetworkService)sensorNetwork;
                // Runs after PollSensorNetworkList returns, so the stored time reflects the
                // download schedule as updated by this poll.
                _geoNetworkInfoRepository.UpdateLastPollTime(service.NetworkInfo.NetworkId, service.NetworkInfo.DownloadSchedule.LastCompletionTime);
            }
        }

        protected virtual void PollSensorNetworkList(IEnumerable<ISensorNetworkService<GeoNetSensorHostInfo>> sensorNetworks)
        {
            var refreshedNetworks = false;

            // Disabled networks are skipped, and the rest run concurrently; refreshedNetworks is
            // only ever set to true inside the loop.
            Parallel.ForEach(sensorNetworks.Where(sn => sn.IsEnabled), sensorNetwork =>
            {
                if (IsDisposed)
                    return;
                summarizeNetworksToPoll.Flush();
                // A network without hosts always requests a refresh, though RefreshSensorNetwork
                // may still skip it if the refresh interval has not passed.
                bool unknownSystem = sensorNetwork.SensorHosts.Count == 0; // We don't have hosts yet.
                if ((OneShotDiscover || PeriodicNetworkRefreshEnabled) || unknownSystem)
                {
                    RefreshSensorNetwork(sensorNetwork);
                    refreshedNetworks = true;
                }

                var sensorHosts = sensorNetwork.SensorHosts.ToArray();
                LogWriter.AddEntry(new LogEntry(MessageLevel.Verbose, ThisClassName,
                    $"Start polling {sensorHosts.Length} {sensorNetwork.ThisClassName} sensor hosts."));
                ApplicationWatchdog.BeatDog();
                PollSensorHosts(sensorHosts);
                // No hosts to poll means any pending manual download for the network is cancelled.
                if (sensorHosts.Length == 0)
                {
                    (sensorNetwork as GeoNetSensorNetworkService)?.CancelManualDownload();
                }

                LogWriter.AddEntry(new LogEntry(MessageLevel.Verbose, ThisClassName,
                    "End " + sensorNetwork.ThisClassName + " sensor poll."));
            });
            //only need to "discover once" once
            if (refreshedNetworks)
                OneShotDiscover = false;
        }

        /// <summary>
        /// Rebuilds the network's host collection at most once per refresh interval unless
        /// OneShotDiscover forces it. An empty result is retried sooner, by backdating
        /// LastRefreshTime, until the retry limit is reached.
        /// </summary>
        private void RefreshSensorNetwork(ISensorNetworkService<GeoNetSensorHostInfo> sensorNetwork)
        {
            if ((DateTime.Now - sensorNetwork.LastRefreshTime).TotalMilliseconds <= NetworkRefreshIntervalMilliseconds
                && !OneShotDiscover)
                return;

            try
            {
                LogWriter.AddEntry(new LogEntry(MessageLevel.Verbose, ThisClassName,
                    "Updating sensor network: " + sensorNetwork.ThisClassName));
                sensorNetwork.UpdateSensorHostCollection();

                var timestamp = DateTime.Now;
                if (sensorNetwork.SensorHosts.Count == 0 && NetworkRetries < RefreshNetworkRetries)
                {
                    ++NetworkRetries;
                    // Backdates by interval*(1-r/2), r in [0,1): with 300000 ms and r=0.4 the
                    // timestamp moves back 240000 ms, so the next refresh is allowed 60000 ms
                    // later.
                    timestamp -= new TimeSpan(0, 0, 0, 0,
                        (int)(NetworkRefreshIntervalMilliseconds * (1 - new Random().NextDouble() / 2)));
                }
                else
                    NetworkRetries = 0;

                sensorNetwork.LastRefreshTime = timestamp;
            }
            catch (Exception ex)
            {
                // A failed update leaves LastRefreshTime unchanged, so the refresh is attempted
                // again on a later tick.
                HandleException(ex);
            }
        }

        public override string ThisClassName => "Agent.GeoNet.GeoNetSensorPollingService";
        private int NetworkRetries { get; set; }

        /// <summary>
        /// Read from settings on each access; a non-numeric value makes Convert.ToInt32 throw.
        /// </summary>
        private int RefreshNetworkRetries =>
            Convert.ToInt32(
                SettingsProvider.GetSetting(ThisClassName, "RefreshNetworkRetries",
                    DefaultNetworkRefreshRetries.ToString()));

        protected int DefaultNetworkRefreshRetries => 2;

        private int NetworkRefreshIntervalMilliseconds =>
            Convert.ToInt32(
                SettingsProvider.GetSetting(ThisClassName, "NetworkRefreshIntervalMilliseconds",
                    DefaultNetworkRefreshTimeMilliseconds.ToString()));

        /// <summary>
        /// 300000 ms is five minutes between network refreshes.
        /// </summary>
        protected int DefaultNetworkRefreshTimeMilliseconds => 300000;

        private bool PeriodicNetworkRefreshEnabled =>
            Convert.ToBoolean(SettingsProvider.GetSetting(ThisClassName, "PeriodicNetworkRefreshEnabled",
                DefaultPeriodicNetworkRefresh.ToString()));

        protected bool DefaultPeriodicNetworkRefresh => false;

        /// <summary>
        /// Polling ticks every 10000 ms, i.e. ten seconds, unless settings override it.
        /// </summary>
        protected override int DefaultTimerIntervalMilliseconds => 10000;

        protected override int DefaultMaxPollAttempts => 1;

        protected override bool DefaultUseSameTimeForAllReadings => false;

        /// <summary>
        /// Public entry point that triggers an immediate poll outside the regular timer schedule.
        /// </summary>
        public void FireNow()
        {
            FireTimerNow();
        }
    }
}
