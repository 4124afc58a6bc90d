/*
 * Runs one GeoNet sensor network as a service on the application service bus. Static helpers find
 * instances by network serial number so they can add, remove, reconfigure or trigger them. Each
 * instance discovers the loggers on its network, keeps a live list of host proxies and hands
 * buffered raw readings to those proxies. Connections whose text contains TOKEN download per
 * logger from each host's last good data time. Other connections read numbered arrays from the
 * gateway, starting at a persisted last-read array index. TimeToPoll gates polling by an error
 * cool-off, the manual collect-all flag and the download schedule, and failures during discovery
 * or counting restart the cool-off clock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Agent.Common.Collections;
using Agent.Core.Logging;
using Agent.Core.Services;
using Agent.Core.SensorNetworks;
using Agent.Core.Settings;
using Agent.GeoNet.Exceptions;
using Agent.GeoNet.General;
using GarveVio.Api;
using GarveVio.Proxy.StorageClasses;
using IGeoNetApi = GarveVio.Api.IGeoNetApi;

namespace Agent.GeoNet
{
    /// <summary>
    /// One instance exists per network. HostSubtype holds the network serial number, and the base
    /// class is given a host equality that compares serial numbers only.
    /// </summary>
    public class GeoNetSensorNetworkService : SensorNetworkServiceBase<GeoNetSensorHostInfo>
    {
        /// <summary>
        /// Static, so every instance and the static helpers share whichever writer was assigned
        /// last, either by a constructor or by RefreshGeoNetNetworkServices.
        /// </summary>
        private static ILogWriter _logWriter;
        /// <summary>
        /// Buffer of raw readings filled by both reading providers and returned by reference to the
        /// proxies. Proxies therefore see everything appended so far, not just the latest batch.
        /// </summary>
        private readonly List<PartialRawData> _readings = new List<PartialRawData>();
        /// <summary>
        /// Guards reads and replacement of the live proxy list reference and the gateway reads.
        /// Monitor locks are re-entrant, so ProvideReadings can call ArrayCount and LiveProxies
        /// while already holding it.
        /// </summary>
        private readonly object _syncLock = new object();
        /// <summary>
        /// Serializes DiscoverLiveSensorHosts so concurrent triggers cannot both walk the network
        /// at once.
        /// </summary>
        private readonly object _discoverLock = new object();
        /// <summary>
        /// Serializes ProvideWebReadings so two first-host calls cannot download the same loggers
        /// twice into the buffer at the same moment.
        /// </summary>
        private readonly object _getReadingsLock = new object();
        /// <summary>
        /// Manual collect-all flag. CollectAllDataNow sets it; it is cleared when no readings
        /// remain or when ArrayCount fails.
        /// </summary>
        private bool _collectAllNetworkDataNow;
        /// <summary>
        /// UTC time of the last communication failure. TimeToPoll refuses to poll until
        /// ErrorCooloffSeconds have passed since it.
        /// </summary>
        private DateTime _lastCommFailTime = DateTime.MinValue;
        /// <summary>
        /// Local time of the last discovery attempt, successful or not, used for the 10-second
        /// discovery debounce.
        /// </summary>
        private DateTime _lastDiscovery = DateTime.MinValue;
        private string _status;
        private readonly ISensorHostReadingRepository _readingRepository;
        private readonly ISensorHostInfoRepository _sensorHostRepository;
        private List<ISensorHostProxy<GeoNetSensorHostInfo>> _liveProxies;

        public List<ISensorHostProxy<GeoNetSensorHostInfo>> LiveProxies
        {
            // The lock covers reading and replacing the list reference. Callers add and remove
            // entries on the returned list directly.
            get { lock (_syncLock) { return _liveProxies; } }
            private set { lock (_syncLock) { _liveProxies = value; } }
        }

        /// <summary>
        /// Forces a full download for the network whose serial number matches info. It sets the
        /// manual flag, which makes TimeToPoll return true outside the schedule, and runs discovery
        /// right away, which is skipped if one ran in the last 10 seconds.
        /// </summary>
        public static void CollectAllDataNow(IApplicationServiceBus serviceBus, IGeoNetSensorNetworkInfo info)
        {
            ApplicationLog.QuickLog("CollectAllDataNow");

            //find our service
            var instances = serviceBus.GetServices<GeoNetSensorNetworkService>();
            foreach (var instance in instances)
            {
                // Services are matched by network serial number rather than by reference, so a
                // freshly loaded info object still finds its running service.
                if (instance.NetworkInfo.SerialNumber == info.SerialNumber)
                {
                    instance._collectAllNetworkDataNow = true;
                    instance.DiscoverLiveSensorHosts();
                }
            }
        }

        /// <summary>
        /// Stores the writer in the shared static field before refreshing, so services built during
        /// the refresh receive it.
        /// </summary>
        public static void RefreshGeoNetNetworkServices(IApplicationServiceBus serviceBus, ILogWriter logWriter)
        {
            _logWriter = logWriter;
            RefreshGeoNetNetworkServices(serviceBus);
        }

        /// <summary>
        /// Reconciles the services on the bus with the network infos in the repository by
        /// HostSubtype, which is the network serial number as text. Networks not yet on the bus get
        /// a new service, and services whose network no longer exists are removed. Services already
        /// present are left alone, so their config is not replaced here.
        /// </summary>
        public static void RefreshGeoNetNetworkServices(IApplicationServiceBus serviceBus)
        {
            var depResolver = serviceBus.GetService<IDependencyResolver>();
            var networkInfoRepository = depResolver.Resolve<IGeoNetSensorNetworkInfoRepository>();

            var settingsProvider = depResolver.Resolve<ISettingsProvider>();
            var sensorHostRepository = depResolver.Resolve<ISensorHostInfoRepository>();
            var readingRepo = depResolver.Resolve<ISensorHostReadingRepository>();

            // Deferred query: each Except that enumerates it builds a fresh set of service
            // instances. Only the instances that end up in servicesToAdd are placed on the bus.
            var currLiveServices = networkInfoRepository.GetAllNetworkInfos().Select(networkInfo =>
                new GeoNetSensorNetworkService(settingsProvider, sensorHostRepository, networkInfo, _logWriter,
                    readingRepo));
            var alreadyKnownServices = serviceBus.GetServices<GeoNetSensorNetworkService>();

            var servicesToAdd = currLiveServices
                .Except(alreadyKnownServices, new CustomComparer<GeoNetSensorNetworkService>((x, y) => x.HostSubtype == y.HostSubtype,
                    o => o.HostSubtype.GetHashCode()))
                .ToArray();
            var servicesToRemove = alreadyKnownServices
                .Except(currLiveServices, new CustomComparer<GeoNetSensorNetworkService>((x, y) => x.HostSubtype == y.HostSubtype,
                    o => o.HostSubtype.GetHashCode()))
                .ToArray();
            foreach (var service in servicesToAdd)
            {
                serviceBus.AddService(service);
            }

            foreach (var service in servicesToRemove)
            {
                serviceBus.RemoveService(service);
            }
        }

        /// <summary>
        /// Replaces the network config on matching services and empties their live proxy lists. It
        /// then asks the polling service for a single discovery pass, which rebuilds the proxies
        /// from the new config.
        /// </summary>
        public static void RefreshNetworkInfo(IApplicationServiceBus serviceBus, IGeoNetSensorNetworkInfo info)
        {
            //for each service
            var instances = serviceBus.GetServices<GeoNetSensorNetworkService>();
            foreach (var instance in instances)
            {
                if (instance.NetworkInfo.SerialNumber == info.SerialNumber)
                {
                    // update to new config
                    instance.NetworkInfo = info;

                    //clear the proxies out
                    instance.LiveProxies.Clear();
                }
            }

            var poller = serviceBus.GetService<GeoNetSensorPollingService>();
            poller.OneShotDiscover = true;
        }

        /// <summary>
        /// Swaps the network config on matching services but keeps their live proxies and does not
        /// request rediscovery. Use it when the change does not affect which loggers are on the
        /// network.
        /// </summary>
        public static void RefreshOnlyNetworkInfo(IApplicationServiceBus serviceBus, IGeoNetSensorNetworkInfo info)
        {
            //for each service
            var instances = serviceBus.GetServices<GeoNetSensorNetworkService>().Where(service => service.NetworkInfo.SerialNumber == info.SerialNumber).ToList();
            foreach (var instance in instances)
            {
                // update to new config
                instance.NetworkInfo = info;
            }
        }

        /// <summary>
        /// Returns the first service on the bus for the network's serial number, or null when none
        /// matches.
        /// </summary>
        private static GeoNetSensorNetworkService GetServiceBySerialNumber(IApplicationServiceBus serviceBus, IGeoNetSensorNetworkInfo info)
        {
            return serviceBus.GetServices<GeoNetSensorNetworkService>().FirstOrDefault(service => service.NetworkInfo.SerialNumber == info.SerialNumber);
        }

        /// <summary>
        /// Removes every live proxy whose host serial number equals sn. The count removed is logged
        /// at Warning, including when it is zero. This affects only the in-memory list; the next
        /// discovery adds the host again if the network still reports it.
        /// </summary>
        public static void RemoveSensorHost(IApplicationServiceBus serviceBus, IGeoNetSensorNetworkInfo info, string sn)
        {
            int count = GetServiceBySerialNumber(serviceBus, info).LiveProxies.RemoveAll(o => o.HostInfo.SerialNumber == sn);

            _logWriter.AddEntry(new LogEntry(MessageLevel.Warning, "GeoNetSensorNetworkService_" + info.SerialNumber, string.Format("removed {0} of {1} from network {2}", count, sn, info.Name)));
        }


        /// <summary>
        /// Each network gets its own service keyed by its serial number, and that key also names
        /// its settings section via ThisClassName.
        /// </summary>
        public GeoNetSensorNetworkService(ISettingsProvider settingsProvider, ISensorHostInfoRepository hostInfoRepository, IGeoNetSensorNetworkInfo networkInfo, ILogWriter logWriter, ISensorHostReadingRepository readingRepository) :
            base(hostInfoRepository, settingsProvider, (h1, h2) => h1.SerialNumber == h2.SerialNumber)
        {
            _logWriter = logWriter;
            HostSubtype = networkInfo.SerialNumber.ToString();
            NetworkInfo = networkInfo;
            _readingRepository = readingRepository;

            _sensorHostRepository = hostInfoRepository;

            GeoNetApi.SettingsProvider = settingsProvider;
            LiveProxies = new List<ISensorHostProxy<GeoNetSensorHostInfo>>();
        }

        /// <summary>
        /// Reads a one-shot override of the form serial=time from the OverrideLastGoodDataTime
        /// setting. When serial equals the given host, the parsed time is returned and the setting
        /// is cleared, even if the time failed to parse; that case returns null. An empty setting
        /// or a different serial leaves the setting untouched and returns null. A value that has no
        /// '=' but equals the serial makes index 1 throw; the exception is caught, logged, and null
        /// is returned.
        /// </summary>
        private DateTime? OverrideLastGoodTime(string serialNumber)
        {
            string lastGoodDataString = string.Empty;
            DateTime? result = null;
            try
            {
                lastGoodDataString = SettingsProvider.GetSetting(ThisClassName, "OverrideLastGoodDataTime", string.Empty);
                if (lastGoodDataString == string.Empty)
                    return null;

                var lastGoodComponents = lastGoodDataString.Split('=');
                if (serialNumber == lastGoodComponents[0])
                {
                    result = DateTime.TryParse(lastGoodComponents[1], out DateTime tmp) ? tmp : (DateTime?)null;
                    SettingsProvider.UpsertSetting(ThisClassName, "OverrideLastGoodDataTime", string.Empty);
                }
            }
            catch (Exception)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Warning, ThisClassName, $"Couldn't make sense of {lastGoodDataString}");
            }

            return result;
        }

        /// <summary>
        /// Always throws. Callers use it to abort the current read so the network is rediscovered.
        /// </summary>
        private void ForceNetworkRefresh()
        {
            throw new NetworkRefreshException($"Network {ThisClassName} Needs To Be Refreshed",
                "Agent.Geonet.GeoNetSensorNetworkService", _logWriter);
        }

        public bool DoingManualDownload()
        {
            return _collectAllNetworkDataNow;
        }

        public void CancelManualDownload()
        {
            _collectAllNetworkDataNow = false;
        }

        /// <summary>
        /// Checked in this order. First, the cool-off: with the default of 60 seconds, a failure at
        /// 12:00:00 blocks polling until 12:01:00. Next, a pending manual download returns true
        /// regardless of the schedule. Finally, a disabled schedule returns false; otherwise the
        /// scheduler decides, using the network's time zone.
        /// </summary>
        public bool TimeToPoll
        {
            get
            {
                uint delay = uint.Parse(SettingsProvider.GetSetting(ThisClassName, "ErrorCooloffSeconds", "60"));
                if (DateTime.UtcNow.Subtract(_lastCommFailTime).TotalSeconds < delay)
                    return false;

                if (DoingManualDownload())
                {
                    _logWriter.AddEntry(new LogEntry(MessageLevel.Trace, ThisClassName, "Collect All"));
                    return true;
                }

                if (!NetworkInfo.DownloadSchedule.ScheduleEnabled)
                    return false;

                var scheduler = new GeoNetScheduler(NetworkInfo.DownloadSchedule, NetworkInfo.TimezoneId);
                bool isTimeToExecute = scheduler.IsTimeToExecute(DateTime.UtcNow);
                if (isTimeToExecute)
                    _logWriter.AddEntry(
                        new LogEntry(MessageLevel.Trace, ThisClassName,
                            $"Time to automatically download network '{NetworkInfo.Name}'"));
                return isTimeToExecute;
            }
        }

        public IGeoNetSensorNetworkInfo NetworkInfo { get; private set; }

        public override string HostType => Agent.Core.SensorNetworks.HostType.Geonet.ToString();

        public override string HostSubtype { get; protected set; }

        /// <summary>
        /// Builds the settings section and logging name for a network, so each network's settings
        /// are stored separately.
        /// </summary>
        public static string GenerateClassName(string hostSubtype)
        {
            return "GeoNetSensorNetworkService_" + hostSubtype;
        }

        public override string ThisClassName => GenerateClassName(HostSubtype);

        public override string Description => "GeoNet Network Service";

        /// <summary>
        /// Index of the last gateway array already read, persisted in settings under this network's
        /// section with a default of 0. Both get and set copy the value into
        /// NetworkInfo.LastReadArray, keeping the config object in step with the stored value.
        /// </summary>
        private uint LastReadArray
        {
            get
            {
                uint lastArray = uint.Parse(SettingsProvider.GetSetting(ThisClassName, "LastReadArray", 0.ToString()));
                _logWriter.AddEntry(new LogEntry(MessageLevel.Trace, ThisClassName, $"get last array = {lastArray}"));
                NetworkInfo.LastReadArray = lastArray;
                return lastArray;
            }
            set
            {
                _logWriter.AddEntry(new LogEntry(MessageLevel.Trace, ThisClassName, $"set last array to {value}"));
                SettingsProvider.UpsertSetting(ThisClassName, "LastReadArray", value.ToString());
                NetworkInfo.LastReadArray = value;
            }
        }

        /// <summary>
        /// Upper bound on arrays or readings requested per download call. The default is 500 for
        /// TOKEN connections (case-insensitive match) and 200 otherwise, and a MaxReadingBatchSize
        /// setting overrides either. A non-numeric setting makes uint.Parse throw.
        /// </summary>
        private uint MaxReadingBatchSize
        {
            get
            {
                uint defaultSize = 200;
                if(NetworkInfo.Connection.ToUpper().Contains("TOKEN"))
                    defaultSize = 500;
                return uint.Parse(SettingsProvider.GetSetting(ThisClassName, "MaxReadingBatchSize", defaultSize.ToString()));
            }
        }

        public string Status()
        {
            return _status;
        }

        /// <summary>
        /// Merges the live host's last good data time with the stored one and saves the host
        /// record. Hosts with no stored record under this network are logged and skipped. The
        /// result is the later of the live time and the stored time. The stored time falls back to
        /// the most recent usable reading only when the record still holds DateTime.MinValue.
        /// Example: stored MinValue, newest reading at T2, live T1 earlier than T2, so T2 is used
        /// unless the override setting names this host.
        /// </summary>
        private void UpdateSensorHostInfo(GeoNetSensorHostProxy sensorHostProxy)
        {
            var sensorHostInfo = _sensorHostRepository.GetHostInfos(HostType, HostSubtype)
                .FirstOrDefault(o => o.SerialNumber == sensorHostProxy.HostInfo.SerialNumber);

            if (sensorHostInfo is null)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Verbose, ThisClassName,
                    $"Couldn't find a host in the DB for {sensorHostProxy.HostInfo.SerialNumber}");
                return;
            }

            //figure out the last good reading time
            var mostRecent = _readingRepository.GetMostRecentUsableReading<GeoNetFullDataReading>(sensorHostInfo.HostId, DateTime.UtcNow);
            DateTime dbMaxTime = sensorHostInfo.LastGoodDataTime;
            DateTime liveMaxTime = sensorHostProxy.HostInfo.LastGoodDataTime;
            if (mostRecent != null)
            {
                var dbMaxTimeFromReadings = mostRecent.Time;
                if (dbMaxTime == DateTime.MinValue)
                {
                    dbMaxTime = dbMaxTimeFromReadings;
                }
            }
            var newMaxTime = liveMaxTime > dbMaxTime ? liveMaxTime : dbMaxTime;
            // The one-shot override wins over the computed maximum, so the time can also be moved
            // backwards to re-download older data.
            newMaxTime = OverrideLastGoodTime(sensorHostProxy.HostInfo.SerialNumber) ?? newMaxTime;
            ApplicationLog.UseGlobalLogger(MessageLevel.Debug,
                ThisClassName, $"Set last good data time to {newMaxTime} for sn {sensorHostProxy.HostInfo.SerialNumber}");
            sensorHostProxy.HostInfo.LastGoodDataTime = newMaxTime;
            sensorHostInfo.LastGoodDataTime = newMaxTime;

            //get an accurate min and max channels
            if (sensorHostProxy.HostInfo.IsNetworkSupervisor)
            {
                var lInfo = GeoNetApi.GetLoggerInfo(sensorHostProxy.HostInfo.SerialNumber).Result;
                // if it is old version of loggerInfo
                if (lInfo?.Model != null)
                {
                    sensorHostInfo.Model = lInfo.Model.Trim();
                    sensorHostInfo.MinChannel = 0;
                    sensorHostInfo.MaxChannel = 0;
                }
            }

            _sensorHostRepository.UpsertHostInfo(sensorHostInfo);
        }

        /// <summary>
        /// Wraps a node in a proxy whose reading callback matches the connection type. TOKEN
        /// connections get ProvideWebReadings, which downloads per logger by time; other
        /// connections get ProvideReadings, which reads gateway arrays by index.
        /// </summary>
        private GeoNetSensorHostProxy ConvertNodeStatusToProxy(NodeInfo info)
        {
            GeoNetSensorHostProxy hostProxy;
            if (NetworkInfo.Connection.ToUpper().Contains("TOKEN"))
            {
                hostProxy = new GeoNetSensorHostProxy(ProvideWebReadings, _logWriter)
                {
                    HostInfo = new GeoNetSensorHostInfo(info, this)
                };
            }
            else
            {
                hostProxy = new GeoNetSensorHostProxy(ProvideReadings, _logWriter)
                {
                    HostInfo = new GeoNetSensorHostInfo(info, this)
                };
            }
            return hostProxy;
        }

        /// <summary>
        /// Returns false only for a host that is stored solely as deleted for this network and is
        /// not allowed back by the one-shot AllowDeletedNode setting. Hosts already stored live,
        /// and hosts never stored, are added. Reading the setting clears it, so the allowance is
        /// consumed by the first deleted host checked. The serial is matched as a substring of the
        /// setting text.
        /// </summary>
        private bool AddProxyToLiveList(GeoNetSensorHostProxy proxy)
        {
            //is it known that this proxy has been deleted?
            // test for host in any state other than deleted
            if (_sensorHostRepository.GetHostInfos(HostType, HostSubtype)
                    .FirstOrDefault(o => o.SerialNumber == proxy.HostInfo.SerialNumber) is null)
            {
                var deletedHostInfo = _sensorHostRepository.GetHostInfos("Deleted", "Deleted")
                    .FirstOrDefault(o => o.SerialNumber == proxy.HostInfo.SerialNumber && o.HostSubType == HostSubtype);
                // test only for host in deleted state
                if (deletedHostInfo is not null)
                {
                    // test for allowed override 
                    if (TakeAllowedDeletedNodeSetting().Contains(proxy.HostInfo.SerialNumber))
                    {
                        // The deleted record is written back unchanged through the repository
                        // before the proxy is added.
                        _sensorHostRepository.UpsertHostInfo(deletedHostInfo);
                    }
                    else
                    {
                        ApplicationLog.UseGlobalLogger(MessageLevel.Trace, ThisClassName,
                            $"Ignoring deleted host {proxy.HostInfo.SerialNumber}");
                        return false;
                    }
                }
            }


            LiveProxies.Add(proxy);
            return true;
        }

        /// <summary>
        /// Refreshes the live proxies, merges each host's last good data time, and recomputes
        /// ReadingsAvailable. A call within 10 seconds of the previous attempt returns the current
        /// list without contacting the network. Errors are logged rather than thrown, and they
        /// start the polling cool-off. The debounce stamp is set in finally, so a failing network
        /// is not retried for 10 seconds either.
        /// </summary>
        protected override ISensorHostProxy<GeoNetSensorHostInfo>[] DiscoverLiveSensorHosts()
        {
            ApplicationLog.QuickLog("DiscoverEntry");
            lock (_discoverLock)
            {
                //if we've discovered within the last 10 seconds, we'll just return the current list
                if ((DateTime.Now - _lastDiscovery).TotalSeconds < 10)
                {
                    ApplicationLog.QuickLog("Discover exit because it just happened");
                    return LiveProxies.ToArray();
                }

                try
                {
                    _status = "Refreshing Network";
                    UpdateLiveProxies(NetworkInfo.SerialNumber);
                    foreach (var sensorHostProxy in LiveProxies.Cast<GeoNetSensorHostProxy>())
                    {
                        UpdateSensorHostInfo(sensorHostProxy);
                    }
                    //determine how many readings are availble to be harvested
                    if (NetworkInfo.Connection.ToUpper().Contains("TOKEN"))
                    {
                        // For TOKEN connections the total is the sum of per-logger counts since
                        // each host's last good data time; otherwise it is the gateway's count of
                        // arrays after LastReadArray.
                        ReadingsAvailable = (int)HostedArrayCount();
                    }
                    else
                    {
                        ReadingsAvailable = (int)ArrayCount();
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.UseGlobalLogger(MessageLevel.Exception, ThisClassName,
                        $"DiscoverLiveSensorHosts error: network '{NetworkInfo.Name}', {ex.Message} ");
                    _lastCommFailTime = DateTime.UtcNow;
                }
                finally
                {
                    _lastDiscovery = DateTime.Now;
                }
            }
            _status = $"Discovered {LiveProxies.Count} Loggers";
            ApplicationLog.QuickLog("DiscoverExit");


            return LiveProxies.ToArray();
        }

        /// <summary>
        /// Fetches the node list for the network and adds a proxy for each node serial not already
        /// in the list. Existing proxies are never removed or replaced here, so changes to a known
        /// node's info are not picked up by this step. Host serial numbers must parse as uint.
        /// </summary>
        protected override ISensorHostProxy<GeoNetSensorHostInfo>[] UpdateLiveProxies(uint serialNumber)
        {
            var api = GeoNetApi.GetApiForNetwork(NetworkInfo.Connection, serialNumber);
            List<NodeInfo> nodeInfos = api.GetNodeInfos();

            foreach (var info in nodeInfos)
            {
                if ((!LiveProxies.Any()) || LiveProxies.All(item => uint.Parse(item.HostInfo.SerialNumber) != info.SerialNumber))
                {
                    AddProxyToLiveList(ConvertNodeStatusToProxy(info));
                }
            }

            return LiveProxies.ToArray();
        }

        /// <summary>
        /// Adds the loggers reported under this serial number to the live hosts, and stores the
        /// ones that are not stored yet.
        /// </summary>
        public void AddLoggersToDB(uint serialNumber)
        {
            StoreSensorHosts(UpdateLiveProxies(serialNumber));
        }

        /// <summary>
        /// Count of readings or arrays still to be collected. Discovery sets it, and
        /// ProvideReadings and ProvideWebReadings update it as data is read.
        /// </summary>
        public int ReadingsAvailable { get; private set; }

        /// <summary>
        /// Asks the logger how many data arrays exist after its last good data time. The count is
        /// stored on hostInfo as well as returned, so later sums over the live hosts use it.
        /// </summary>
        public uint ArrayCountForHostedLogger(ISensorHostInfo hostInfo)
        {
            // read from logger
            var api = GeoNetApi.GetApiForNetwork(NetworkInfo.Connection, uint.Parse(hostInfo.SerialNumber));
            hostInfo.ReadingsAvailable = api.GetAvailableDataArrayCount(hostInfo.LastGoodDataTime);
            ApplicationLog.UseGlobalLogger(MessageLevel.Verbose, ThisClassName, $"{hostInfo.SerialNumber} : data count = {hostInfo.ReadingsAvailable} since {hostInfo.LastGoodDataTime}");
            return hostInfo.ReadingsAvailable;
        }

        /// <summary>
        /// Counts each live logger in parallel, writing each count onto that proxy's host info,
        /// then sums those counts. Each count is cast to int before summing and the total is cast
        /// back to uint.
        /// </summary>
        private uint HostedArrayCount()
        {
            var newBag = new ConcurrentBag<GeoNetSensorHostInfo>();
            _ = Parallel.ForEach(LiveProxies, (currentProxy) =>
            {
                var newInfo = currentProxy.HostInfo;
                newInfo.ReadingsAvailable = ArrayCountForHostedLogger(currentProxy.HostInfo);
                newBag.Add(newInfo);
            });
            return (uint)LiveProxies.Sum(p => (int)p.HostInfo.ReadingsAvailable);
        }

        /// <summary>
        /// Counts gateway arrays after the persisted LastReadArray. On any failure it starts the
        /// cool-off and drops a pending manual download, then rethrows so the caller sees the
        /// error.
        /// </summary>
        private uint ArrayCount()
        {
            lock (_syncLock)
            {
                try
                {
                    ApplicationLog.UseGlobalLogger(new LogEntry(MessageLevel.Verbose, nameof(GeoNetSensorNetworkService),
                        "ArrayCount"));
                    var api = GeoNetApi.GetApiForNetwork(NetworkInfo.Connection, NetworkInfo.SerialNumber);
                    return api.GetAvailableDataArrayCount(LastReadArray);
                }
                catch (Exception ex)
                {
                    ApplicationLog.UseGlobalLogger(MessageLevel.Exception, ThisClassName, $"ArrayCountByAddress error: network '{NetworkInfo.NetworkId}', {ex.Message} ");
                    _lastCommFailTime = DateTime.UtcNow;
                    if (DoingManualDownload())
                    {
                        CancelManualDownload();
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Only a first-host call downloads. It rediscovers, which may be skipped by the 10-second
        /// debounce, then pulls up to MaxReadingBatchSize readings from each live logger starting
        /// at its last good data time, appends them to the shared buffer and marks the download
        /// complete. Later calls just return the buffer. ReadingsAvailable is then recomputed from
        /// per-host counts, and a total of zero ends a manual download.
        /// </summary>
        private List<PartialRawData> ProvideWebReadings(bool firstHost, ISensorHostInfo hostInfo)
        {
            lock (_getReadingsLock)
            {
                // first host transitions to false after basic download
                if (firstHost)
                {
                    this.DiscoverLiveSensorHosts();
                    foreach (var proxy in this.LiveProxies)
                    {
                        var api = GeoNetApi.GetApiForNetwork(NetworkInfo.Connection, uint.Parse(proxy.HostInfo.SerialNumber));
                        var newPartialReadings = api.GetRawDataArrays(MaxReadingBatchSize, proxy.HostInfo.LastGoodDataTime);
                        _readings.AddRange(newPartialReadings);
                        proxy.HostInfo.LastSuccessfullPollTime = DateTime.UtcNow;
                    }
                    NetworkInfo.DownloadSchedule.LastCompletionTime = DateTime.UtcNow;
                }
            }
            ReadingsAvailable = this.LiveProxies.Sum(p => (int)p.HostInfo.ReadingsAvailable);
            if (ReadingsAvailable == 0)
                CancelManualDownload();

            return _readings;
        }

        // ReSharper disable once UnusedParameter.Local
        private List<PartialRawData> ProvideReadings(bool hitSupervisor, ISensorHostInfo hostInfo)
        {
            if (!hitSupervisor)
                return _readings;

            // The API advances this local copy through the ref argument, and it is then written
            // back to LastReadArray. That way the next call resumes after the last array actually
            // returned.
            var localLastArray = LastReadArray;
            int maximumRead = (int)MaxReadingBatchSize;
            bool networkRefreshNeeded = false;
            _logWriter.AddEntry(new LogEntry(MessageLevel.Trace, ThisClassName,
                $"{_readings.Count} partial raw data already buffered"));

            lock (_syncLock)
            {
                try
                {
                    ReadingsAvailable = (int)ArrayCount();
                    _logWriter.AddEntry(new LogEntry(MessageLevel.Trace, ThisClassName,
                        $"{ReadingsAvailable} readings available to be read from gateway"));

                    if (ReadingsAvailable > 0)
                    {
                        var api = GeoNetApi.GetApiForNetwork(NetworkInfo.Connection, NetworkInfo.SerialNumber);
                        uint arraysToRead = (uint)(ReadingsAvailable > maximumRead ? maximumRead : ReadingsAvailable);
                        var newPartialReadings = api.GetRawDataArrays(arraysToRead, LastReadArray, ref localLastArray);
                        LastReadArray = localLastArray;
                        var newPartialReadingsArray = newPartialReadings.ToArray();

                        // A reading from an unseen host adds a proxy mid-read. That returns true,
                        // and the refresh exception thrown below makes the network be rediscovered
                        // before the next read.
                        networkRefreshNeeded = PopulateMissingSensorHosts(newPartialReadingsArray);

                        _readings.AddRange(newPartialReadingsArray);
                        networkRefreshNeeded = TestForMemoryWrap(newPartialReadings, networkRefreshNeeded);
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.UseGlobalLogger(MessageLevel.Exception, ThisClassName,
                        $"ProvideReadings error: network '{NetworkInfo.NetworkId}', {ex.Message} ");
                    _lastCommFailTime = DateTime.UtcNow;
                    throw;
                }

                // Thrown inside the lock; leaving the lock block by exception still releases the
                // monitor.
                if (networkRefreshNeeded)
                {
                    ForceNetworkRefresh();
                }
            }

            // Zero means everything counted has been read (or nothing was available), so the
            // scheduled download is stamped complete and any manual download ends.
            if (ReadingsAvailable == 0)
            {
                NetworkInfo.DownloadSchedule.LastCompletionTime = DateTime.UtcNow;
                CancelManualDownload();
            }

            return _readings;
        }

        /// <summary>
        /// Lowers ReadingsAvailable by the number of readings just read. If the read returned
        /// nothing even though arrays were counted, it marks the download complete and requests a
        /// network refresh. Otherwise it passes through the caller's refresh decision.
        /// </summary>
        private bool TestForMemoryWrap(List<PartialRawData> newPartialReadings, bool networkRefreshNeeded)
        {
            ReadingsAvailable -= newPartialReadings.Count();
            if (newPartialReadings.Any()) return networkRefreshNeeded;

            NetworkInfo.DownloadSchedule.LastCompletionTime = DateTime.UtcNow;
            _logWriter.AddEntry(new LogEntry(MessageLevel.Warning, ThisClassName,
                "failed to get any valid readings from network"));

            return true;
        }

        /// <summary>
        /// Scans distinct readings for host serials that have no live proxy. Serial 0 is only
        /// logged. An unknown host gets a proxy built from a reading whose code is BaseArrayCode or
        /// 0xf8; hosts with no such reading are logged as missing. Scanning stops at the first
        /// reading whose host is refused as deleted. The return value is true when the live list
        /// grew.
        /// </summary>
        private bool PopulateMissingSensorHosts(IEnumerable<PartialRawData> newPartialReadings)
        {
            int initialLiveProxyCount = LiveProxies.Count;
            HashSet<uint> serialNumbersMissingProxies = new HashSet<uint>();
            foreach (PartialRawData data in newPartialReadings.Distinct(new PartialDataComparer()).ToList())
            {
                if (data.SerialNumber == 0)
                {
                    ApplicationLog.UseGlobalLogger(MessageLevel.Warning, ThisClassName, "data with serial number == 0 received");
                }
                else if (!LiveProxies.Any(item => uint.Parse(item.HostInfo.SerialNumber) == data.SerialNumber))
                {
                    serialNumbersMissingProxies.Add(data.SerialNumber);
                    if (data.Code == GeoNetFullDataReading.BaseArrayCode || data.Code == 0xf8)
                    {
                        serialNumbersMissingProxies.Remove(data.SerialNumber);
                        // should only be one tail!
                        var nodeInfo = new NodeInfo();
                        nodeInfo.UnPackWithPartialData(data);
                        if (!AddProxyToLiveList(ConvertNodeStatusToProxy(nodeInfo)))
                        {
                            ApplicationLog.UseGlobalLogger(MessageLevel.Verbose, ThisClassName,
                                $"There are readings for deleted host {nodeInfo.SerialNumber}");
                            break;
                        }
                    }
                }
            }

            if (serialNumbersMissingProxies.Any())
            {
                string newMessage = "PopulateMissingSensorHosts: unable to add proxies for host serial #s: " +
                                    String.Join(", ", serialNumbersMissingProxies);
                _logWriter.AddEntry(new LogEntry(MessageLevel.Verbose, ThisClassName, newMessage));
            }

            return (initialLiveProxyCount != LiveProxies.Count);
        }

        /// <summary>
        /// Reads the AllowDeletedNode setting and blanks it at once, so each value permits deleted
        /// hosts for one check only.
        /// </summary>
        private string TakeAllowedDeletedNodeSetting()
        {
            var toBeAdded = SettingsProvider.GetSetting(ThisClassName, "AllowDeletedNode", string.Empty);
            SettingsProvider.UpdateSetting(ThisClassName, "AllowDeletedNode", string.Empty);
            return toBeAdded;
        }
    }
}
