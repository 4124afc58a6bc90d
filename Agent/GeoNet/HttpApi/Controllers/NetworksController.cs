/*
 * Serves the HTTP endpoints under api/geonet/networks for network records. They create, read,
 * update, delete, export, dump and load networks, drawing on the local repositories, the running
 * network services on the application service bus, and live gateways reached through GeoNetApi.
 * Reads usually come from the repositories and gain live state, such as discovery status or
 * readings available, from the GeoNetSensorNetworkService whose HostSubtype equals the network
 * serial number as a string. Writes that touch gateways or shared data run through
 * GlobalSemaphoreService.SynchronizeThread. The settings writers take their input from
 * _networkInfo and leave their result in _result, so each wrapper sets the first before the call
 * and reads the second after it. Time zone ids and UTC offsets in minutes are converted in both
 * directions through PortalTimeZoneUtil.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using Agent.Core.Alerts;
using Agent.Core.Application;
using Agent.Core.Exceptions;
using Agent.Core.Logging;
using Agent.Core.Misc;
using Agent.Core.Services;
using Agent.Core.SensorNetworks;
using Agent.Core.Settings;
using Agent.GeoNet.Exceptions;
using Agent.GeoNet.General;
using Agent.GeoNet.HttpApi.DTO;
using Agent.GarveVio.HttpApi.Controllers;
using GarveVio.Api;
using Caltetix.Server.ApiClasses.Logger;
using GarveVio.Proxy;
using Newtonsoft.Json;
using ProtocolHelper.Serial;

namespace Agent.GeoNet.HttpApi.Controllers
{
    /// <summary>
    /// Every route below is relative to this prefix, so "settings/{networkId}" is served at
    /// api/geonet/networks/settings/{networkId}.
    /// </summary>
    [RoutePrefix("api/geonet/networks")]
    public class NetworksController : ApiController
    {
        /// <summary>
        /// Used as the source name when this class writes to the global application log.
        /// </summary>
        private static string ThisClassName = "NetworksController";
        /// <summary>
        /// The repositories and services are filled only by the eleven-argument constructor; with
        /// the parameterless constructor they all stay null.
        /// </summary>
        private readonly IGeoNetSensorNetworkInfoRepository _geoNetworkInfoRepository;
        private readonly IApplicationServiceBus _serviceBus;
        private readonly ISensorHostInfoRepository _geoNodeInfoRepository;
        private readonly IGeonetSensorInfoRepository _geoNetSensorInfoRepository;
        private readonly IGeoNetSeriesAssignmentInfoRepository _geoNetSeriesAssignmentRepository;
        private readonly ISensorHostReadingRepository _geoNetReadingRepository;
        private readonly ISensorHostAlertInfoRepository _alertInfoRepository;
        private readonly ISettingsProvider _settingsProvider;
        /// <summary>
        /// Used as a factory: DbLoad creates fresh holders from it, one for the transfer file and
        /// one for this project's repositories.
        /// </summary>
        private readonly IRepositoriesHolder _repositoriesHolder;
        private readonly IDownloadRepository _downloadRepository;
        private readonly IProjectRepository _projectRepository;

        /// <summary>
        /// Output slot for the parameterless settings writers. Each writer clears it to null on
        /// entry and stores an error result on failure, and the typed wrappers return it after the
        /// synchronized call.
        /// </summary>
        private IHttpActionResult _result;
        /// <summary>
        /// Input slot for the parameterless settings writers; the typed wrappers store the DTO here
        /// immediately before handing the writer to the global semaphore.
        /// </summary>
        private NetworkInfoDto _networkInfo;

        /// <summary>
        /// Scan rates offered to wired loggers and to gateways in airplane mode, from 1 up to 1440,
        /// in the same units as Settings.ScanRate, which is passed to SetNetworkScanRateMinutes.
        /// </summary>
        private static readonly short[] wiredValidScanRates = { 1, 2, 3, 5, 10, 12, 15, 20, 30, 60, 120, 180, 240, 360, 480, 720, 1440 };
        /// <summary>
        /// Scan rates offered to satellite loggers, the tail of the wired list from 120 onward.
        /// Every caller checks the satellite case after the wired one, so this list wins when both
        /// apply.
        /// </summary>
        private static readonly short[] satelliteValidScanRates = { 120, 180, 240, 360, 480, 720, 1440 };
        /// <summary>
        /// Leaves every dependency null and does not assign GeoNetApi.SettingsProvider.
        /// </summary>
        public NetworksController()
        {
        }

        /// <summary>
        /// Stores each dependency as given. GeoNetApi.SettingsProvider is static, so the provider
        /// from the most recently constructed controller is the one every later GeoNetApi call
        /// sees.
        /// </summary>
        public NetworksController(IGeoNetSensorNetworkInfoRepository geoNetworkInfoRepository,
                IApplicationServiceBus serviceBus,
                ISensorHostInfoRepository geoNodeInfoRepository,
                IGeonetSensorInfoRepository geoNetSensorInfoRepository,
                IGeoNetSeriesAssignmentInfoRepository geoNetSeriesAssignmentRepository,
                ISensorHostReadingRepository geoNetReadingRepository,
                ISensorHostAlertInfoRepository alertInfoRepository,
                ISettingsProvider settingsProvider,
                IRepositoriesHolder repositoriesHolder,
                IDownloadRepository downloadRepository,
                IProjectRepository projectRepository)
        {
            _geoNetworkInfoRepository = geoNetworkInfoRepository;
            _serviceBus = serviceBus;
            _geoNodeInfoRepository = geoNodeInfoRepository;
            _geoNetSensorInfoRepository = geoNetSensorInfoRepository;
            _geoNetSeriesAssignmentRepository = geoNetSeriesAssignmentRepository;
            _geoNetReadingRepository = geoNetReadingRepository;
            _alertInfoRepository = alertInfoRepository;
            _settingsProvider = settingsProvider;
            _repositoriesHolder = repositoriesHolder;
            _downloadRepository = downloadRepository;
            _projectRepository = projectRepository;


            // we need to be sure geonetapi uses settings provider
            GeoNetApi.SettingsProvider = _settingsProvider;
        }

        /// <summary>
        /// POST SetTime pushes the DTO's time zone to the gateway, reads the gateway clock back in
        /// UTC, and returns the same DTO with NetworkTimeInNetworkTZ filled in by
        /// FormatDateTimeInTZ.
        /// </summary>
        [Route("SetTime")]
        public NetworkInfoDto PostTime(NetworkInfoDto updatedNetwork)
        {
            try
            {
                // The gateway is located by both address and serial number, so a DTO with a stale
                // address or serial fails here and ends in the catch.
                var api = GeoNetApi.GetApiForNetwork(updatedNetwork.Address, updatedNetwork.SerialNumber);
                api.SetNetworkTime(updatedNetwork.TimezoneId);
                // The readback is converted with the portal-mapped zone id, the same mapping
                // FormatDateTimeInTZ applies, so the converted time and its offset label agree.
                var timeInNetworkTz = PortalTimeZoneUtil.UtctoTZ(api.GetNetworkTime(), PortalTimeZoneUtil.ReturnPortalTimezone(updatedNetwork.TimezoneId));
                updatedNetwork.NetworkTimeInNetworkTZ = FormatDateTimeInTZ(updatedNetwork.TimezoneId, timeInNetworkTz);
                return updatedNetwork;
            }
            catch (Exception e)
            {
                // Any failure, from locating the gateway to formatting the time, becomes a 400
                // whose text is "SetNetworkTime failed: " followed by the exception message.
                throw new HttpResponseException(Request.CreateErrorResponse(HttpStatusCode.BadRequest, "SetNetworkTime failed: " + e.Message));
            }
        }

        /// <summary>
        /// Formats a time that is already in the network zone, adding that zone's offset. The zone
        /// is looked up in customTimeZoneInfos by its portal-mapped id, and the offset is the one
        /// the zone has at that instant, so daylight saving shows: 14:05:09 in a zone at +05:30
        /// ends in "14:05:09 +05:30".
        /// </summary>
        private string FormatDateTimeInTZ(string timezoneId, DateTime dateTime)
        {
            var TZInfo = PortalTimeZoneUtil.customTimeZoneInfos.Find(o => o.Id.Equals(PortalTimeZoneUtil.ReturnPortalTimezone(timezoneId)));

            // The offset is attached to the time, not applied to it; every caller here passes a
            // value produced by UtctoTZ.
            var offsetTime = new DateTimeOffset(dateTime, TZInfo.GetUtcOffset(dateTime));
            return offsetTime.ToString("yyyy-MM-dd HH:mm:ss zzz");
        }


        /// <summary>
        /// GET DiscoveryStatus returns the stored network as a DTO. DiscoveryStatus is filled only
        /// when a running service matches the serial number; otherwise it keeps the DTO default.
        /// </summary>
        [Route("DiscoveryStatus/{networkId:Guid}")]
        public NetworkInfoDto GetDiscoveryStatus(Guid networkId)
        {
            var networkInfo = _geoNetworkInfoRepository.GetNetworkInfo(networkId);
            // Services are matched on HostSubtype, which holds the network serial number as a
            // string. Most service lookups in this class use the same key.
            var service = _serviceBus.GetServices<GeoNetSensorNetworkService>()
                                     .FirstOrDefault(service => service.HostSubtype == networkInfo.SerialNumber.ToString());

            var networkInfoDto = new NetworkInfoDto(networkInfo);

            if (service != null)
                networkInfoDto.DiscoveryStatus = service.Status();

            return networkInfoDto;
        }

        /// <summary>
        /// GET DownloadAll starts collection for the network, then reports how many readings the
        /// gateway has waiting. It returns -1 when the matched service has no live proxies and 0
        /// when no service matches, and it throws when the service reports a negative count.
        /// </summary>
        [Route("DownloadAll/{networkId:Guid}")]
        public int GetDownloadAll(Guid networkId)
        {
            ApplicationLog.QuickLog("download all");
            var totalReadings = 0;

            var networkInfo = _geoNetworkInfoRepository.GetNetworkInfo(networkId);
            // Collection is requested before the service lookup, so it is triggered even when the
            // method then returns -1 or 0.
            GeoNetSensorNetworkService.CollectAllDataNow(_serviceBus, networkInfo);

            // get the number of available arrays
            var service = _serviceBus.GetServices<GeoNetSensorNetworkService>()
                .FirstOrDefault(service => service.HostSubtype == networkInfo.SerialNumber.ToString());

            if (service != null)
            {
                // detect if there are no proxies. This means a network was created without saving, and should update before proceeding
                if(service.LiveProxies.Count == 0)
                {
                    // -1 is kept apart from the 0 returned when no service matches, so the caller
                    // can tell the two cases apart.
                    return -1;
                }

                var readingsAvailable = service.ReadingsAvailable;

                // A negative ReadingsAvailable from the service is treated as a failure to read
                // the count.
                if (readingsAvailable < 0)
                    throw new Exception("Could not read number of available arrays");

                totalReadings = readingsAvailable;
            }
            return totalReadings;
        }

        /// <summary>
        /// GET manualdownload returns the network id and readings available of the first service
        /// currently doing a manual download, or null when no service is.
        /// </summary>
        [Route("manualdownload")]
        public DownloadStatus GetManualDownload()
        {
            ApplicationLog.QuickLog("get download status");

            var service = _serviceBus.GetServices<GeoNetSensorNetworkService>()
                .FirstOrDefault(service => service.DoingManualDownload());

            if (service == null)
                return null;

            return new DownloadStatus(service.NetworkInfo.NetworkId, service.ReadingsAvailable);
        }

        /// <summary>
        /// GET DownloadProgress works like DiscoveryStatus but fills CurrentReadingsAvailable from
        /// the matched service; with no service the field keeps its default.
        /// </summary>
        [Route("DownloadProgress/{networkId:Guid}")]
        public NetworkInfoDto GetDownloadProgress(Guid networkId)
        {
            ApplicationLog.QuickLog("getting download progress");

            var networkInfo = _geoNetworkInfoRepository.GetNetworkInfo(networkId);

            var service = _serviceBus.GetServices<GeoNetSensorNetworkService>()
                                     .FirstOrDefault(service => service.HostSubtype == networkInfo.SerialNumber.ToString());

            var networkInfoDto = new NetworkInfoDto(networkInfo);

            if (service != null)
            {
                var availableReadings = service.ReadingsAvailable;
                // The negative check guards the uint cast below; without it a count of -1 would
                // wrap to 4294967295.
                if (availableReadings < 0)
                    throw new NetworkRefreshException("Failed to read available arrays from Supervisor",
                                                      "Geonet.HttpApi.NetworksController.GetDownloadAll");

                networkInfoDto.CurrentReadingsAvailable = (uint)availableReadings;
            }
            PortalTimeZoneUtil.OutputTimezones();
            return networkInfoDto;
        }

        /// <summary>
        /// PUT canceldownload matches the service by NetworkInfo.NetworkId rather than by serial
        /// number. The null-conditional call turns an unknown id into a silent no-op.
        /// </summary>
        [Route("canceldownload/{networkId:Guid}")]
        public void PutCancelDownload(Guid networkId)
        {
            ApplicationLog.QuickLog("cancel download");
            _serviceBus.GetServices<GeoNetSensorNetworkService>()
                       .FirstOrDefault(service => service.NetworkInfo.NetworkId == networkId)?
                       .CancelManualDownload();
        }


        /// <summary>
        /// GET local-serial-ports lists the machine's serial ports and tags the one returned by
        /// CP210XWrapper.GetCP210xComPorts with " (8910)". For example, "COM3" becomes "COM3
        /// (8910)" when that call returns "COM3".
        /// </summary>
        [Route("local-serial-ports")]
        public string[] GetSerialPortNames()
        {
            var portList = SerialPort.GetPortNames().ToList();
            // If the wrapper throws, the empty catch keeps the untagged list, so the endpoint
            // still returns every port name.
            try
            {
                string gen3port = CP210XWrapper.GetCP210xComPorts();
                portList = portList.Select(name => (object.Equals(name, gen3port)) ? name + " (8910)" : name).ToList();
            }
            catch
            {
                // do nothing
            }
            return portList.ToArray();
        }

        /// <summary>
        /// GET defaultnetwork returns a template DTO for a new network in the given project, with
        /// fixed starting settings and the machine's local time zone.
        /// </summary>
        [Route("defaultnetwork")]
        public NetworkInfoDto GetDefaultNetworkDto(Guid projectId)
        {
            // TimezoneId is null when the local zone, after portal mapping, is not in
            // customTimeZoneInfos; Post later fills an empty id from the current zone.
            return new NetworkInfoDto
            {
                ProjectId = projectId,
                Name = "new network",
                Address = "",
                Settings = { ScanRate = 240, DeploymentTimeout = 60, MinOffTimeSeconds = 180 },
                ExportQuotes = true,
                DownloadSchedule = new ScheduleDto(),
                ExportSchedule = new ScheduleDto(),
                TimezoneId = PortalTimeZoneUtil.customTimeZoneInfos.Find(o => o.Id.Equals(PortalTimeZoneUtil.ReturnPortalTimezone(TimeZoneInfo.Local.Id)))?.Id,
            };
        }
        //convert tzId to UTC offset
        public short GetOffsetFromTimezoneId(string timeZoneId)
        {

            // Scans the zone list for an exact id match and returns that zone's current offset in
            // whole minutes, so UTC-05:00 gives -300 and +05:30 gives 330. An unknown id falls
            // through to 0, the same value a UTC zone returns.
            foreach (var t in PortalTimeZoneUtil.OutputTimezones())
            {
                if (t.Id == timeZoneId)
                {
                    var givenTime = t.GetUtcOffset(DateTime.UtcNow);
                    // The offset is taken at DateTime.UtcNow, so for a daylight-saving zone the
                    // result changes with the season.
                    return (short)givenTime.TotalMinutes;
                }
            }

            return 0;

        }

        /// <summary>
        /// Reverse of GetOffsetFromTimezoneId. It returns the id of the first zone, in
        /// OutputTimezones order, whose current offset equals utcOffset, so all zones sharing -300
        /// map to whichever is listed first. With no match it returns an empty string.
        /// </summary>
        public string GetTzIdFromUtcOff(short utcOffset)
        {
            foreach (var t in PortalTimeZoneUtil.OutputTimezones())
            {
                // The cast truncates fractional minutes before comparing, in the same way
                // GetOffsetFromTimezoneId produces its short value.
                if ((Int16)t.GetUtcOffset(DateTime.UtcNow).TotalMinutes == utcOffset)
                {
                    return t.Id;
                }
            }
            return String.Empty;
        }
        /// <summary>
        /// Builds the DTO for a network already stored under this serial number. It loads the
        /// record, replaces its settings with the gateway's, chooses the scan-rate list and time
        /// zone, saves the record and returns it with the gateway time formatted. A serial missing
        /// from the database throws ApplicationException before the gateway is contacted.
        /// </summary>
        private NetworkInfoDto GetKnownNetworkInfo(string networkAddress, uint serialNumber)
        {
            // This network already exists in the DB.  Just get the current settings from the network
            var knownNetworkInfo = _geoNetworkInfoRepository.GetAllNetworkInfos().FirstOrDefault(n => n.SerialNumber == serialNumber);
            if (knownNetworkInfo == null)
                throw new ApplicationException(string.Format("{0} was not found in the database", serialNumber));
            string networkTimeString = string.Empty;
            try
            {
                var geoNetApi = GeoNetApi.GetApiForNetwork(networkAddress, serialNumber);
                // The live settings object replaces the stored Settings entirely; the display flag
                // and scan-rate list below are applied on top of it.
                NetworkSettings newSettings = geoNetApi.NetworkSettings;
                var utcTime = geoNetApi.GetNetworkTime();
                knownNetworkInfo.Settings = newSettings;
                knownNetworkInfo.Settings.DisplayNetworkControls = IsMeshGateway(knownNetworkInfo.SerialNumber);
                // The wired list applies when the gateway is in airplane mode or the host record
                // is a wired logger. The satellite check runs afterwards, so a logger flagged both
                // ways ends with the satellite list.
                if (geoNetApi.AirplaneMode || IsWiredLogger(knownNetworkInfo.SerialNumber))
                    knownNetworkInfo.Settings.validScanRates = wiredValidScanRates;
                if (IsSatelliteLogger(knownNetworkInfo.SerialNumber))
                    knownNetworkInfo.Settings.validScanRates = satelliteValidScanRates;

                //confirm all the time zone id conversions in frontend
                if (knownNetworkInfo.TimezoneId == string.Empty || newSettings.UtcOffsetMinutes != GetOffsetFromTimezoneId(knownNetworkInfo.TimezoneId))
                {
                    // The stored id is kept unless it is empty or its current offset differs from
                    // the gateway's. For example, a stored zone at -300 facing a gateway that
                    // reports -240 is replaced by the first listed zone at -240.
                    knownNetworkInfo.TimezoneId = GetTzIdFromUtcOff(newSettings.UtcOffsetMinutes);
                }

                // Mapping to the portal id after the offset check means the saved id is in the
                // form FormatDateTimeInTZ looks up.
                knownNetworkInfo.TimezoneId = PortalTimeZoneUtil.ReturnPortalTimezone(knownNetworkInfo.TimezoneId);
                var networkTime = PortalTimeZoneUtil.UtctoTZ(utcTime, knownNetworkInfo.TimezoneId);
                networkTimeString = FormatDateTimeInTZ(knownNetworkInfo.TimezoneId, networkTime);

                // The refreshed record is saved only when every step above succeeded; an exception
                // skips this upsert.
                _geoNetworkInfoRepository.UpsertNetworkInfo(knownNetworkInfo);
            }
            catch (Exception e)
            {
                // The exception happens when the network settings we get back from an old Gen3 network don't match when we query saveSensorData from
                // the supervisor.
                if (e.Message.Contains("does not match"))
                {
                    // Only failures whose message contains "does not match" are logged and
                    // rethrown; any other failure is swallowed.
                    ApplicationLog.UseGlobalLogger(MessageLevel.Error, ThisClassName, e.Message);
                    throw;
                }
            }
            // Also reached after a swallowed failure. In that case Settings may be the stored ones
            // or the already-replaced live ones, and NetworkTimeInNetworkTZ is empty.
            return new NetworkInfoDto(knownNetworkInfo) { NetworkTimeInNetworkTZ = networkTimeString };
        }

        /// <summary>
        /// Builds a DTO for a gateway not yet stored. It copies the live settings field by field
        /// and derives the zone from the gateway's offset, but saves nothing. Unlike
        /// GetKnownNetworkInfo, gateway exceptions propagate to the caller.
        /// </summary>
        private NetworkInfoDto GetUnKnownNetworkInfo(string networkAddress, uint serialNumber)
        {
            // Get default setting for new network
            var geoNetApi = GeoNetApi.GetApiForNetwork(networkAddress, serialNumber);
            var settings = geoNetApi.NetworkSettings;
            if (geoNetApi.AirplaneMode)
                settings.validScanRates = wiredValidScanRates;
            // .Result blocks until the logger-info lookup completes.
            var loggerInfo = GeoNetApi.GetLoggerInfo(serialNumber.ToString()).Result;
            // The model prefix overrides the airplane-mode choice: "894" selects the wired list,
            // "895" the satellite list, and any other or missing model keeps the earlier choice.
            if (loggerInfo?.Model != null && loggerInfo?.Model.StartsWith("894") == true)
            {
                settings.validScanRates = wiredValidScanRates;
            }
            if (loggerInfo?.Model != null && loggerInfo?.Model.StartsWith("895") == true)
            {
                settings.validScanRates = satelliteValidScanRates;
            }
            // TimezoneId is empty when no listed zone currently has the gateway's offset.
            var newNetwork = new NetworkInfoDto
            {
                SerialNumber = serialNumber,
                Address = networkAddress,
                TimezoneId = GetTzIdFromUtcOff(settings.UtcOffsetMinutes),
                Settings =
                {
                    ScanRate = settings.ScanRate,
                    DeploymentTimeout = settings.DeploymentTimeout,
                    NormalNetworkDutySetting =
                    {
                        OnTimeSeconds = settings.NormalNetworkDutySetting.OnTimeSeconds,
                        OffTimeSeconds = settings.NormalNetworkDutySetting.OffTimeSeconds,
                    },
                    DeployNetworkDutySetting =
                    {
                        OnTimeSeconds = settings.DeployNetworkDutySetting.OnTimeSeconds,
                        OffTimeSeconds = settings.DeployNetworkDutySetting.OffTimeSeconds,
                    },
                    MinOffTimeSeconds = settings.MinOffTimeSeconds,
                    Mode = settings.Mode,
                    DisplayNetworkControls = IsMeshGateway(serialNumber),
                    validScanRates = settings.validScanRates,
                }
            };
            var utcTime = geoNetApi.GetNetworkTime();
            var networkTime = PortalTimeZoneUtil.UtctoTZ(utcTime, PortalTimeZoneUtil.ReturnPortalTimezone(newNetwork.TimezoneId));
            newNetwork.NetworkTimeInNetworkTZ = FormatDateTimeInTZ(newNetwork.TimezoneId, networkTime);

            return newNetwork;
        }

        /// <summary>
        /// GET liveinfo first decodes "%2F" to "/" and "%2B" to "+", so "abc%2Fx%2B1" becomes
        /// "abc/x+1". A null serial number takes the path for a new, unstored gateway; a given
        /// serial refreshes the stored network.
        /// </summary>
        [Route("liveinfo")]
        public NetworkInfoDto GetLiveNetworkInfo(string networkAddress, uint? serialNumber = null)
        {
            // We replace %2f with / on the server and sometimes the dto url changes it back to %2f. Replace any occurences again
            networkAddress = networkAddress.Replace("%2F", "/");

            // We can't encode a plus in a url to the dto uses %2B.
            networkAddress = networkAddress.Replace("%2B", "+");

            // The front end doesn't know if this network address is valid. It always passes a null serial number, and we look it up here
            // So we can return an error if the network is bad.
            if (serialNumber == null)
            {
                // A bad address surfaces as this call's exception, which is how the caller learns
                // the address is invalid.
                serialNumber = GeoNetApi.GetSerialNumber(networkAddress); // throws an exception
                return GetUnKnownNetworkInfo(networkAddress, (uint)serialNumber);
            }
            // This path relies on the caller's serial number, which must exist in the database or
            // GetKnownNetworkInfo throws.
            return GetKnownNetworkInfo(networkAddress, (uint)serialNumber);

        }
        // POST api/geonet/networks
        [Route("")]
        public IHttpActionResult Post(NetworkInfoDto newNetwork)
        {
            // POST creates a network in this order: duplicate check, gateway write, save, service
            // refresh, then logger setup. A gateway write error returns before anything is stored,
            // while a failure after the upsert leaves the saved record in place. An empty
            // TimezoneId is filled from the current zone first.
            if (String.IsNullOrEmpty(newNetwork.TimezoneId))
            {
                newNetwork.TimezoneId = PortalTimeZoneUtil.GetCurrentTimezoneInfo()?.Id;
            }
            // Don't allow the same serial number to be stored in the database in two networks
            var existingNetwork = _geoNetworkInfoRepository.GetAllNetworkInfos().FirstOrDefault(net => net.SerialNumber == newNetwork.SerialNumber);
            // Serial numbers are unique across all projects. A match anywhere throws with the
            // USERREMINDER marker and the existing network's name and project name.
            if (existingNetwork != null)
            {
                var existingProject = _projectRepository.GetAllProjects().FirstOrDefault(proj => proj.Id == existingNetwork.ProjectId);
                throw new ApplicationException(
                                    $"{"USERREMINDER "} Network named '{existingNetwork.Name}' with serial number {newNetwork.SerialNumber } already exists in project '{existingProject.Name}'");
            }

            // The test is case-sensitive and matches "COM" anywhere in the address, so an address
            // such as "COM4" turns off both schedules.
            if (newNetwork.Address.Contains("COM"))
            {
                // Gen3 Network can not support a schedule.  Turn it off.
                newNetwork.DownloadSchedule.ScheduleEnabled = false;
                newNetwork.ExportSchedule.ScheduleEnabled = false;
            }

            // If the user is saving a cloud connection network, they can't change the settings so don't try to push the settings to the logger
            if (newNetwork.Address.ToUpper().Contains(GeoNetSensorNetworkInfo.CloudConnectionPrefix.ToUpper()))
            {
                // The cloud-prefix test upper-cases both sides, so it ignores case. In this branch
                // no settings are written; three values are read back from the gateway into the
                // DTO and then saved.
                var geoNetApi = GeoNetApi.GetApiForNetwork(newNetwork.Address, newNetwork.SerialNumber);

                // Show the user what we got back as the current settings.
                newNetwork.Settings.ScanRate = geoNetApi.NetworkSettings.ScanRate;
                newNetwork.Settings.DeploymentTimeout = geoNetApi.NetworkSettings.DeploymentTimeout;
                newNetwork.Settings.MinOffTimeSeconds = geoNetApi.NetworkSettings.MinOffTimeSeconds;
            }
            else
            {
                // A non-null result means a gateway step failed, and that error is returned as is.
                var writeSettingsResult = WriteNewNetworkSettingsToLiveNetwork(newNetwork);
                if (writeSettingsResult != null)
                    return writeSettingsResult;
            }

            // Build NetworkInfoDto into a NetworkInfo database object and write it to the DB
            var networkInfo = NetworkInfoDto.BuildNetworkInfo(newNetwork, null);
            // A fresh id is assigned here, replacing any NetworkId the client sent.
            networkInfo.NetworkId = Guid.NewGuid();
            _geoNetworkInfoRepository.UpsertNetworkInfo(networkInfo);
            // Services are refreshed first because UpdateNetworkNodes needs a running service for
            // this serial and throws NetworkServiceNotCreatedForGeoNetNetworkException without
            // one.
            GeoNetSensorNetworkService.RefreshGeoNetNetworkServices(_serviceBus);

            // Create the supervisor loggers
            UpdateNetworkNodes(_serviceBus, newNetwork.SerialNumber);

            // The Location header is the request URI followed by "/" and the new id.
            string uri = Request.RequestUri + "/" + networkInfo.NetworkId.ToString();
            return Created(uri, new NetworkInfoDto(networkInfo));
        }

        /// <summary>
        /// GET settings returns the stored network with the display flag and scan-rate list taken
        /// from the host record, or null for an unknown id. Nothing is read from the gateway.
        /// </summary>
        [Route("settings/{networkId:Guid}")]
        public NetworkInfoDto GetNetworkSettings(Guid networkId)
        {
            var knownNetworkInfo = _geoNetworkInfoRepository.GetAllNetworkInfos().FirstOrDefault(info => info.NetworkId == networkId);
            NetworkInfoDto result = knownNetworkInfo == null ? null : new NetworkInfoDto(knownNetworkInfo);
            if (result == null)
                return null;
            result.Settings.DisplayNetworkControls = IsMeshGateway(result.SerialNumber);

            // The satellite check runs second, so it wins if a host were flagged both ways.
            if (IsWiredLogger(result.SerialNumber))
                result.Settings.validScanRates = wiredValidScanRates;
            if (IsSatelliteLogger(result.SerialNumber))
                result.Settings.validScanRates = satelliteValidScanRates;

            return result;
        }

        /// <summary>
        /// True only when a GeoNet host record with this serial exists, is the network supervisor
        /// and has Version below 1000, so Version 999 gives true and 1000 gives false. The result
        /// sets DisplayNetworkControls.
        /// </summary>
        private bool IsMeshGateway(uint serialNumber)
        {
            // The query result is filtered again on SerialNumber, so only an exact string match
            // counts.
            var h = _geoNodeInfoRepository.GetHostInfos(HostType.GeoNet.ToString(), serialNumber.ToString()).FirstOrDefault(o => o.SerialNumber == serialNumber.ToString());
            if (h == null)
            {
                return false;
            }
            var hostInfo = (GeoNetSensorHostInfo)h;
            return hostInfo.IsNetworkSupervisor && hostInfo.Version < 1000;
        }
        /// <summary>
        /// Same lookup as IsMeshGateway, reading the wired flag; false when no record exists. Each
        /// of the three helpers queries the repository separately.
        /// </summary>
        private bool IsWiredLogger(uint serialNumber)
        {
            var h = _geoNodeInfoRepository.GetHostInfos(HostType.GeoNet.ToString(), serialNumber.ToString()).FirstOrDefault(o => o.SerialNumber == serialNumber.ToString());
            return h != null && ((GeoNetSensorHostInfo)h).IsWiredLogger;
        }
        /// <summary>
        /// Same lookup again, reading the satellite flag; false when no record exists.
        /// </summary>
        private bool IsSatelliteLogger(uint serialNumber)
        {
            var h = _geoNodeInfoRepository.GetHostInfos(HostType.GeoNet.ToString(), serialNumber.ToString()).FirstOrDefault(o => o.SerialNumber == serialNumber.ToString());
            return h != null && ((GeoNetSensorHostInfo)h).IsSatelliteLogger;
        }

        /// <summary>
        /// GET {networkId} works like GetNetworkSettings, except that the flags are set on the
        /// repository object before it is wrapped. An unknown id returns null.
        /// </summary>
        [Route("{networkId:Guid}")]
        public NetworkInfoDto GetNetwork(Guid networkId)
        {
            var networkInfo = _geoNetworkInfoRepository.GetAllNetworkInfos().FirstOrDefault(info => info.NetworkId == networkId);
            if (networkInfo == null)
            {
                return null;
            }

            networkInfo.Settings.DisplayNetworkControls = IsMeshGateway(networkInfo.SerialNumber);

            if (IsWiredLogger(networkInfo.SerialNumber))
                networkInfo.Settings.validScanRates = wiredValidScanRates;
            if (IsSatelliteLogger(networkInfo.SerialNumber))
                networkInfo.Settings.validScanRates = satelliteValidScanRates;

            return new NetworkInfoDto(networkInfo);
        }

        // PUT api/geonet/networks
        [Route("{networkId:Guid}")]
        public IHttpActionResult PutNetwork(NetworkInfoDto updatedNetwork)
        {
            // PUT {networkId} saves the edited network, refreshes the running service, then pushes
            // settings to the gateway only if they changed. The stored record must exist, since
            // its Settings are read below.
            var oldInfo = _geoNetworkInfoRepository.GetNetworkInfo(updatedNetwork.NetworkId);
            var networkInfo = NetworkInfoDto.BuildNetworkInfo(updatedNetwork, oldInfo);
            // The offset is derived before serializing, so changing only the zone, for example
            // from a -300 zone to a -240 zone, makes the two JSON strings differ and triggers a
            // gateway write.
            updatedNetwork.Settings.UtcOffsetMinutes = GetOffsetFromTimezoneId(updatedNetwork.TimezoneId);
            // Settings are compared as JSON text, so a change in any serialized field counts as a
            // change.
            var oldSerialized = JsonConvert.SerializeObject(oldInfo.Settings);
            var newSerialized = JsonConvert.SerializeObject(updatedNetwork.Settings);
            // When the gateway serial changes, every node of the old network gets HostSubType set
            // to the new serial, the key the network services match on.
            if (networkInfo.SerialNumber != oldInfo.SerialNumber)
            {
                foreach (var nodeInfo in _geoNodeInfoRepository.GetNodeInfos(oldInfo))
                {
                    nodeInfo.HostSubType = networkInfo.SerialNumber.ToString();
                    _geoNodeInfoRepository.UpdateHostInfo(nodeInfo);
                }
            }
            // The database and running service are updated before the gateway write. If the write
            // then fails, they already hold the new values and the request throws "USERREMINDER
            // Unable to connect".
            _geoNetworkInfoRepository.UpsertNetworkInfo(networkInfo);
            GeoNetSensorNetworkService.RefreshNetworkInfo(_serviceBus, networkInfo);
            // Short-circuit: the gateway write is attempted only when the serialized settings
            // differ.
            if (oldSerialized != newSerialized && WriteExistingNetworkSettingsToLiveNetwork(updatedNetwork) != null)
            {
                throw new ApplicationException("USERREMINDER Unable to connect");
            }

            return Ok();
        }

        /// <summary>
        /// PUT autopolling passes the operation only the network repository and the service bus,
        /// with null for the other dependencies. Ok is returned without reading any status from the
        /// operation.
        /// </summary>
        [Route("autopolling")]
        [System.Web.Http.AcceptVerbs("PUT")]
        public IHttpActionResult PutAutoPolling(NetworkInfoDto networkDto)
        {
            var op = new SynchronizedControllerOperations(_geoNetworkInfoRepository, _serviceBus, null, null, null, null, null, null, null, null, null)
            {
                SourceId = networkDto.NetworkId,
                NetworkDto = networkDto
            };
            // WriteNetworkTriggerDiscover runs under the global semaphore, in turn with the other
            // synchronized writes in this class.
            _serviceBus.GetService<GlobalSemaphoreService>().SynchronizeThread(op.WriteNetworkTriggerDiscover);
            return Ok();
        }

        /// <summary>
        /// DELETE {networkId} runs DeleteNetwork under the global semaphore and maps its status, OK
        /// to 200 and NOTFOUND to 404. Any other status and any exception become an
        /// ExceptionResult. DbLoad also calls this method to clear a network before reloading it.
        /// </summary>
        [Route("{networkId:Guid}")]
        public IHttpActionResult DeleteNetworkAfterBackup(Guid networkId)
        {
            try
            {
                var op = new SynchronizedControllerOperations(_geoNetworkInfoRepository,
                                                                _serviceBus,
                                                                _geoNodeInfoRepository,
                                                                _geoNetSensorInfoRepository,
                                                                _geoNetSeriesAssignmentRepository,
                                                                _geoNetReadingRepository,
                                                                _alertInfoRepository,
                                                                _settingsProvider,
                                                                _repositoriesHolder,
                                                                _downloadRepository,
                                                                _projectRepository)
                {
                    SourceId = networkId
                };
                _serviceBus.GetService<GlobalSemaphoreService>().SynchronizeThread(op.DeleteNetwork);
                switch (op.ReturnStatus)
                {
                    case SynchronizedControllerOperations.Status.OK:
                        return Ok();
                    case SynchronizedControllerOperations.Status.NOTFOUND:
                        return NotFound();
                    default:
                        // This throw is caught below, so an unexpected status reaches the client
                        // as an ExceptionResult carrying this message.
                        throw new Exception("Unknown status return from DeleteNetwork: '" + op.ReturnStatus + "'");
                }
            }
            catch (Exception e)
            {
                return new ExceptionResult(e, this);
            }




        }


        [Route("{networkId:Guid}/nodes")]
        public List<NodeListingRecordDto<GeoNetSensorHostInfo>> GetNodesForNetwork(Guid networkId)
        {
            // GET {networkId}/nodes lists the network's hosts with chart counts, latest data
            // points and a Live flag; an unknown id yields 404 through GetNetworkInfo. Nodes sort
            // supervisors first, then by Name descending, so "Z1" lists before "A1".
            var networkInfo = GetNetworkInfo(networkId);

            // Get the nodes
            var networkNodes = _geoNodeInfoRepository.GetNodeInfos(networkInfo)
                .Select(sensorHostInfo => new NodeListingRecordDto<GeoNetSensorHostInfo>((GeoNetSensorHostInfo)sensorHostInfo))
                                                    .OrderByDescending(dto => dto.SensorHostInfo.IsNetworkSupervisor)
                                                    .ThenByDescending(dto => dto.SensorHostInfo.Name)
                                                    .ToList();

            // Some nodes have data points and some have charts. Now figure out what data and chart information to add
            foreach (var nodeDto in networkNodes)
            {
                // Each node makes its own repository calls; data points use the network's scan
                // rate in minutes and the last completed download time.
                nodeDto.RetrieveChartCount(_geoNetSeriesAssignmentRepository);
                nodeDto.PopulateSingularDataPoints(_geoNetReadingRepository, _geoNetSensorInfoRepository, _projectRepository, networkInfo.ScanRateMinutes, networkInfo.DownloadSchedule.LastCompletionTime);
            }

            var service = _serviceBus.GetServices<GeoNetSensorNetworkService>()
                                     .FirstOrDefault(service => service.HostSubtype == networkInfo.SerialNumber.ToString());

            // Live is set only when a service is running with at least one host; otherwise every
            // node keeps its default Live value. Nodes with an empty serial are never set.
            if (service != null && service.SensorHosts.Count > 0)
            {
                foreach (var nodeDto in networkNodes)
                {
                    if (!String.IsNullOrEmpty(nodeDto.SensorHostInfo.SerialNumber))
                    {
                        // A node is live when the service's host list holds the same serial
                        // string.
                        var liveHost = service.SensorHosts.FirstOrDefault(h => h.HostInfo.SerialNumber == nodeDto.SensorHostInfo.SerialNumber);
                        nodeDto.Live = (liveHost != null);
                    }
                }
            }
            return networkNodes;
        }

        /// <summary>
        /// GET supervisor returns 200 with the first node flagged as supervisor, or 200 with null
        /// when there is none. Any failure, including the 404 HttpResponseException from
        /// GetNetworkInfo, is caught and returned as an ExceptionResult.
        /// </summary>
        [Route("{networkId:Guid}/nodes/supervisor")]
        public IHttpActionResult GetSupervisorNodeForNetwork(Guid networkId)
        {
            try
            {
                var networkInfo = GetNetworkInfo(networkId);
                var supervisorNode = (GeoNetSensorHostInfo)_geoNodeInfoRepository.GetNodeInfos(networkInfo)
                                                                                 .FirstOrDefault(hostInfo => ((GeoNetSensorHostInfo)hostInfo).IsNetworkSupervisor);
                var nodeDto = supervisorNode != null ? new NodeInfoDto(supervisorNode) : null;
                return Ok(nodeDto);
            }
            catch (Exception e)
            {
                return new ExceptionResult(e, this);
            }
        }

        /// <summary>
        /// GET history streams whatever CSV the export service currently holds. The network id
        /// supplies only the name, and the range only shapes the file name; the contents come from
        /// BuildNetworkExportData, which GetExportTotal starts.
        /// </summary>
        [Route("{networkId:Guid}/history")]
        public IHttpActionResult GetNetworkHistory(Guid networkId, DateTime rangeStartUtc, DateTime rangeEndUtc)
        {
            var networkInfo = _geoNetworkInfoRepository.GetNetworkInfo(networkId);

            // Force the file generation to happen first so only need to ask network for readings one time.
            var geoNetExportService = _serviceBus.GetService<GeoNetExportService>();
            var networkName = networkInfo.Name ?? "(no name)";
            // The file name follows "{network}_{start}_{end}.csv" with yyyy-MM-dd dates, and a
            // null network name becomes "(no name)".
            var fileName = string.Format("{0}_{1}_{2}.csv", networkName, rangeStartUtc.ToString("yyyy-MM-dd"), rangeEndUtc.ToString("yyyy-MM-dd"));

            return new OkFileDownloadResult(geoNetExportService.FileContentsStream, "text/csv", fileName);
        }

        /// <summary>
        /// PUT saveexport copies the export service's current stream into a file at path;
        /// File.Create replaces any existing file there.
        /// </summary>
        [Route("saveexport")]
        public IHttpActionResult PutSaveExport(string path)
        {
            var geoNetExportService = _serviceBus.GetService<GeoNetExportService>();
            using (var fileStream = File.Create(path))
            {
                // CopyTo reads from the stream's current position to its end.
                geoNetExportService.FileContentsStream.CopyTo(fileStream);
            }
            return Ok();
        }

        /// <summary>
        /// GET historyTotal returns the network's node count and starts building the export on a
        /// background thread; historyProgress reports the hosts finished so far, to compare against
        /// this total.
        /// </summary>
        [Route("{networkId:Guid}/historyTotal")]
        public uint GetExportTotal(Guid networkId, DateTime rangeStartUtc, DateTime rangeEndUtc)
        {
            uint total = 0;
            try
            {
                var networkInfo = _geoNetworkInfoRepository.GetNetworkInfo(networkId);
                total = (uint)_geoNodeInfoRepository.GetNodeInfos(networkInfo).Length;


                // Force the file generation to happen first so only need to ask network for readings one time.
                var geoNetExportService = _serviceBus.GetService<GeoNetExportService>();
                // Both counters are reset before the thread starts, so an early progress poll
                // reads 0 rather than a count left from an earlier export.
                geoNetExportService.NumberOfHostsToExport = total;            // Set this to hosts to export. Tell the backend how many nodes we have to export.
                geoNetExportService.HostsExportedSoFar = 0;

                // The catch below covers only the setup on this thread; BuildNetworkExportData
                // runs on the new thread and may still be working after this method returns.
                var thread = new System.Threading.Thread(() =>
                {
                    geoNetExportService.BuildNetworkExportData(networkInfo, rangeStartUtc, rangeEndUtc);
                });

                thread.Start();
            }
            catch (Exception)
            {
                // Don't worry about exceptions here.  They will come back at the next poll
            }

            // After a setup failure the value is 0 if it happened before the node count was read,
            // or the count otherwise.
            return total;
        }

        /// <summary>
        /// GET historyProgress reports HostsExportedSoFar and returns 0 if reading it fails.
        /// </summary>
        [Route("historyProgress")]
        public uint GetExportProgress()
        {
            uint completedSoFar = 0;
            try
            {

                completedSoFar = _serviceBus.GetService<GeoNetExportService>().HostsExportedSoFar;
            }
            catch (Exception)
            {
                // Don't worry about exceptions here.  They will come back at the next poll
                // if there are then the upload status will change to exporting
            }

            return completedSoFar;
        }




        /// <summary>
        /// PUT dbDump runs DoNetworkDump with these options under the global semaphore and returns
        /// the operation's FilePath; TransferOnlyNetworkSettings is always false here. Only
        /// ApplicationException is turned into an ExceptionResult; other exceptions propagate.
        /// </summary>
        [System.Web.Http.AcceptVerbs("PUT")]
        [Route("{sourceId:Guid}/dbDump")]
        public IHttpActionResult DbDump([FromUri]Guid sourceId,
                                        [FromBody]String directoryPath,
                                        bool includeReadings, bool allLC2s, bool allGateways)
        {
            try
            {
                var op = new SynchronizedControllerOperations(_geoNetworkInfoRepository, _serviceBus, _geoNodeInfoRepository,
                    _geoNetSensorInfoRepository, _geoNetSeriesAssignmentRepository, _geoNetReadingRepository, _alertInfoRepository,
                    _settingsProvider, _repositoriesHolder, _downloadRepository, _projectRepository)
                {
                    DirectoryPath = directoryPath,
                    SourceId = sourceId,
                    IncludeReadings = includeReadings,
                    AllLC2s = allLC2s,
                    AllGateways = allGateways,
                    TransferOnlyNetworkSettings = false
                };
                _serviceBus.GetService<GlobalSemaphoreService>().SynchronizeThread(op.DoNetworkDump);
                return Ok(op.FilePath);
            }
            catch (ApplicationException e)
            {
                return new ExceptionResult(e, this);
            }
        }

        [System.Web.Http.AcceptVerbs("PUT")]
        [Route("{projectId:Guid}/dbLoad/{loadOnlyNetworkSettings}")]
        public StatusAndMessage DbLoad(Guid projectId, bool loadOnlyNetworkSettings, [FromBody]String filePath)
        {
            // PUT dbLoad imports every network and every supervisor or data-logger host from a
            // transfer file into projectId. It validates the file, opens a temporary copy as
            // repositories, requires matching repository versions, deletes destination networks
            // and hosts whose ids appear in the source, transfers networks then hosts, and
            // refreshes services. tempFilePath stays null until a copy exists, so finally deletes
            // only a file this call created.
            string tempFilePath = null;
            try
            {
                var fileInfo = new FileInfo(filePath);
                // A missing or zero-length file is reported as an ERROR status rather than an
                // exception.
                if (!fileInfo.Exists || fileInfo.Length == 0)
                {
                    return new StatusAndMessage
                    {
                        Status = ReturnStatus.ERROR.ToString(),
                        Message = "Database transfer file '" + filePath + "' does not exist or is empty."
                    };
                }
                // Copy the database to a temporary file location so we can work with it there
                tempFilePath = Path.GetTempFileName();
                // Working on a copy leaves the given file untouched, and the finally block removes
                // the copy.
                File.Copy(filePath, tempFilePath, true);
                // Create repositories holder for the source of the data transfer
                IRepositoriesHolder sourceRepos = _repositoriesHolder.CreateRepositoriesHolder();
                try
                {
                    // Any failure to open the copy is logged at Debug with the full exception and
                    // rethrown as ApplicationException, which the outer catch reports as an
                    // EXCEPTION status.
                    sourceRepos.CreateRepositoryInstances(tempFilePath);
                }
                catch (Exception e)
                {
                    ApplicationLog.UseGlobalLogger(Agent.Core.Logging.MessageLevel.Debug, ThisClassName,
                                                   string.Format("Exception checking transfer file to load: {0} ", e));
                    // Opening the file as a LiteDb database failed - we've been given a file that isn't a network transfer database file.
                    throw new ApplicationException("File to load is not a database transfer file");
                }

                // Create a repositories holder with the destination to the repositories already in the project.
                var destinationRepos = _repositoriesHolder.CreateRepositoriesHolder();
                // The destination holder wraps this controller's own repositories, so transfers
                // write into the current project data.
                destinationRepos.SetRepositories(_geoNetworkInfoRepository, _geoNodeInfoRepository, _geoNetReadingRepository,
                                                _alertInfoRepository, _geoNetSensorInfoRepository, _geoNetSeriesAssignmentRepository,
                                                _downloadRepository, _settingsProvider);

                // Check the version numbers of both databases
                var incompatible = CheckDatabaseVersionNumbers(sourceRepos, destinationRepos);
                // A non-null message names the first repository pair whose versions differ;
                // nothing has been deleted yet.
                if (incompatible != null)
                {
                    return new StatusAndMessage { Status = ReturnStatus.ERROR.ToString(), Message = incompatible };
                }

                // Before loading the network we have to test if there is already a network of that name and delete it
                var sourceNetworks = sourceRepos.NetworkInfoRepository.GetAllNetworkInfos();
                var destinationNetworks = destinationRepos.NetworkInfoRepository.GetAllNetworkInfos();
                foreach (var network in sourceNetworks)
                {
                    // Networks match by NetworkId, and each match is deleted through
                    // DeleteNetworkAfterBackup before any transfer.
                    if (destinationNetworks.FirstOrDefault(d => d.NetworkId == network.NetworkId) != null)
                    {
                        DeleteNetworkAfterBackup(network.NetworkId);
                    }
                }
                // Delete any lc2s or gateways that are already in this project that match loggers to be transferred
                var sourceGateways = sourceRepos.SensorHostInfoRepository.ReallyGetALLHostInfos().Where(h => h.HostType == HostType.NetworkSupervisor.ToString()
                                                        || h.HostType == HostType.DataLogger.ToString()).ToList<ISensorHostInfo>();
                // Source hosts of type NetworkSupervisor or DataLogger are taken from every host
                // record, and any whose HostId already exists in the destination is deleted first
                // through DeleteHost.
                foreach (var gateway in sourceGateways)
                {
                    if (destinationRepos.SensorHostInfoRepository.GetHostInfo(gateway.HostId) != null)
                    {
                        DeleteHost(gateway.HostId);   // Deletes all related data for gateways and lc2s
                    }
                }
                // Transfer the networks
                var dump = new GeoNetDBDumpLoad(sourceRepos, destinationRepos);
                foreach (var info in sourceNetworks)
                {
                    dump.Transfer(info.NetworkId, projectId, true, false, false, loadOnlyNetworkSettings);        // The transferHostTypes bool is set to ALL GATEWAYS
                }
                // Transfer the lc2s and gateways
                foreach (var gateway in sourceGateways)
                {
                    dump.Transfer(gateway.HostId, projectId, true, false, false, loadOnlyNetworkSettings);     // The transferHostTypes bool is set to ALL GATEWAYS
                }

                // Refreshing afterwards lets the running network services pick up the loaded
                // networks.
                GeoNetSensorNetworkService.RefreshGeoNetNetworkServices(_serviceBus);

                // When the file holds only hosts, NetworkId is Guid.Empty.
                Guid networkId = sourceNetworks.Any() ? sourceNetworks.First().NetworkId : Guid.Empty;
                // Two networks and three hosts give "2 networks  and 3 Loggers loaded. Check the
                // settings before trying to collect data."
                return new StatusAndMessage
                {
                    Status = ReturnStatus.OK.ToString(),
                    Message = LoadedMessage(sourceNetworks.Length, sourceGateways.Count) + "Check the settings before trying to collect data.",
                    NetworkId = networkId
                };
            }
            catch (ApplicationException e)
            {
                // Only ApplicationException becomes an EXCEPTION status; other exception types
                // leave the method after the finally block runs.
                return new StatusAndMessage { Status = ReturnStatus.EXCEPTION.ToString(), Message = "Load of network failed.  Error message: " + e.Message };
            }
            finally
            {
                // Delete any temporary file that was created
                if (tempFilePath != null)
                    File.Delete(tempFilePath);
            }
        }
        /// <summary>
        /// Builds the count phrase for DbLoad, adding "s" only for counts above 1. (1, 0) gives "1
        /// network  loaded. ", (0, 2) gives "2 Loggers loaded. ", and (0, 0) gives " loaded. ".
        /// </summary>
        private string LoadedMessage(int numNetworks, int numHosts)
        {
            string message = "";

            if (numNetworks > 0)
            {
                string n = numNetworks > 1 ? "s" : "";
                message += String.Format("{0} network{1} ", numNetworks, n);
                // The separator is added only when hosts follow; the network part already ends in
                // a space, so the joined text has two spaces before "and".
                message += numHosts > 0 ? " and " : "";
            }
            if (numHosts > 0)
            {
                string h = numHosts > 1 ? "s" : "";
                message += String.Format("{0} Logger{1}", numHosts, h);
            }

            message += " loaded. ";
            return message;

        }
        /// <summary>
        /// Compares GetVersion across seven repository pairs in a fixed order and returns the
        /// message for the first mismatch, or null when all match; pairs after a mismatch are not
        /// checked.
        /// </summary>
        private string CheckDatabaseVersionNumbers(IRepositoriesHolder sourceRepos, IRepositoriesHolder destinationRepos)
        {
            if (sourceRepos.NetworkInfoRepository.GetVersion() != destinationRepos.NetworkInfoRepository.GetVersion())
            {
                return "Source and destination NetworkInfo repositories are different versions";
            }

            if (sourceRepos.SettingsProvider.GetVersion() != destinationRepos.SettingsProvider.GetVersion())
            {
                return "Source and destination SettingsProvider repositories are different versions";
            }

            if (sourceRepos.SensorHostAlertInfoRepository.GetVersion() != destinationRepos.SensorHostAlertInfoRepository.GetVersion())
            {
                return "Source and destination SensorHostAlert repositories are different versions";
            }

            if (sourceRepos.SensorHostInfoRepository.GetVersion() != destinationRepos.SensorHostInfoRepository.GetVersion())
            {
                return "Source and destination SensorHostInfo repositories are different versions";
            }

            if (sourceRepos.SensorInfoRepository.GetVersion() != destinationRepos.SensorInfoRepository.GetVersion())
            {
                return "Source and destination SensorInfo repositories are different versions";
            }

            if (sourceRepos.SeriesAssignmentInfoRepository.GetVersion() != destinationRepos.SeriesAssignmentInfoRepository.GetVersion())
            {
                return "Source and destination SeriesAssignment repositories are different versions";
            }

            if (sourceRepos.SensorHostReadingRepository.GetVersion() != destinationRepos.SensorHostReadingRepository.GetVersion())
            {
                return "Source and destination SensorHostReading repositories are different versions";
            }

            return null;
        }

        /// <summary>
        /// GET radio returns fixed values regardless of networkId; nothing is read from a
        /// repository or gateway.
        /// </summary>
        [Route("{networkId:Guid}/radio")]
        public RadioDto GetRadio(Guid networkId)
        {
            // Each default Value lies inside its own Min and Max, for example 2500 within 1000 to
            // 5000; UnitsMillisecond marks which values are in milliseconds.
            return new RadioDto
            {
                Mode = RadioDto.RadioMode.Deploy,
                STValue = new RadioValueDto
                {
                    Max = 5000,
                    Min = 1000,
                    UnitsMillisecond = true,
                    Value = 2500
                },
                SPValue = new RadioValueDto
                {
                    Max = 86400,
                    Min = 10,
                    UnitsMillisecond = false,
                    Value = 180
                },
                STDeployValue = new RadioValueDto
                {
                    Max = 10000,
                    Min = 1000,
                    UnitsMillisecond = true,
                    Value = 3000
                },
                SPDeployValue = new RadioValueDto
                {
                    Max = 120,
                    Min = 5,
                    UnitsMillisecond = false,
                    Value = 10
                },
            };
        }

        /// <summary>
        /// PUT radio returns the string from the DTO's own Validate; networkId is not used here.
        /// </summary>
        [Route("{networkId:Guid}/radio")]
        public string PutRadio(Guid networkId, RadioDto dto)
        {
            return dto.Validate();
        }

        /// <summary>
        /// GET getcloudnetworks decodes "%2F" and "%2B" in the token as liveinfo does for
        /// addresses, then returns the devices GeoNetApi lists for that token.
        /// </summary>
        [Route("getcloudnetworks/{token}")]
        public List<Caltetix.Server.ApiClasses.Logger.Logger> GetCloudNetworks(string token)
        {
            token = token.Replace("%2F", "/");
            token = token.Replace("%2B", "+");
            return GeoNetApi.GetNetworkLevelDevices(token);
        }

        /// <summary>
        /// Has the service for this serial reload its hosts. The service must already exist, which
        /// Post ensures by refreshing services first.
        /// </summary>
        private void UpdateNetworkNodes(IApplicationServiceBus serviceBus, uint serialNumber)
        {
            var networkService = serviceBus.GetServices<GeoNetSensorNetworkService>()
                                           .FirstOrDefault(service => service.HostSubtype == serialNumber.ToString());

            if (networkService != null)
                networkService.UpdateSensorHostCollection();
            else
                throw new NetworkServiceNotCreatedForGeoNetNetworkException();
        }

        /// <summary>
        /// Shared lookup for the node endpoints that turns a missing network into an
        /// HttpResponseException with 404.
        /// </summary>
        private IGeoNetSensorNetworkInfo GetNetworkInfo(Guid networkId)
        {
            IGeoNetSensorNetworkInfo networkInfo = _geoNetworkInfoRepository.GetNetworkInfo(networkId);
            if (networkInfo == null)
                throw new HttpResponseException(HttpStatusCode.NotFound);
            return networkInfo;
        }

        /// <summary>
        /// Pushes a new network's settings to the gateway in three steps: scan rate, deployment
        /// timeout, then time zone. The first failing step stores a 400 in _result and stops the
        /// rest. It reads _networkInfo, so it runs through the typed wrapper that sets that field.
        /// </summary>
        private void WriteNewNetworkSettingsToLiveNetwork()
        {
            _result = null;
            uint serialNumber;
            try
            {
                // The serial is read from the address rather than taken from the DTO, and is used
                // for every call that follows.
                serialNumber = GeoNetApi.GetSerialNumber(_networkInfo.Address);

            }
            catch (Exception)
            {
                _result = BadRequest("No network found at specified network address: " + _networkInfo.Address);
                return;
            }
            // A null ScanRate or DeploymentTimeout skips that write instead of failing; the time
            // is always set.
            if (_networkInfo.Settings.ScanRate != null)
            {
                try
                {
                    // A fresh API object is requested for each step.
                    GeoNetApi.GetApiForNetwork(_networkInfo.Address, serialNumber).SetNetworkScanRateMinutes((uint)_networkInfo.Settings.ScanRate);
                }
                catch (Exception e)
                {
                    _result = BadRequest("SetNetworkScanRateMinutes failed: " + e.Message);
                    return;
                }
            }
            if (_networkInfo.Settings.DeploymentTimeout != null)
            {
                try
                {
                    GeoNetApi.GetApiForNetwork(_networkInfo.Address, serialNumber).SetNetworkDeploymentPeriodMinutes((uint)_networkInfo.Settings.DeploymentTimeout);
                }
                catch (Exception e)
                {
                    _result = BadRequest("SetNetworkDeploymentPeriodMinutes failed: " + e.Message);
                    return;
                }
            }
            try
            {
                GeoNetApi.GetApiForNetwork(_networkInfo.Address, serialNumber).SetNetworkTime(_networkInfo.TimezoneId);
            }
            catch (Exception e)
            {
                _result = BadRequest("SetNetworkTime failed: " + e.Message);
            }
        }

        /// <summary>
        /// Writes the whole Settings object to an existing gateway. Failing to get the API gives
        /// 404, and a failed assignment gives 400; _result stays null on success.
        /// </summary>
        private void WriteExistingNetworkSettingsToLiveNetwork()
        {
            _result = null;
            try
            {
                IGeoNetApi geoNetApi = GeoNetApi.GetApiForNetwork(_networkInfo.Address, _networkInfo.SerialNumber);
                try
                {
                    geoNetApi.NetworkSettings = _networkInfo.Settings;
                }
                catch (Exception e)
                {
                    _result = BadRequest("Settings update didn't succeed, is the network reachable? " + e.Message);
                }
            }
            catch (Exception)
            {
                _result = NotFound();
            }
        }
        /// <summary>
        /// Stores the DTO in _networkInfo, runs the parameterless writer under the global
        /// semaphore, and returns what the writer left in _result, null on success.
        /// </summary>
        private IHttpActionResult WriteNewNetworkSettingsToLiveNetwork(NetworkInfoDto newNetwork)
        {
            var globalSemaphore = _serviceBus.GetService<GlobalSemaphoreService>();
            _networkInfo = newNetwork;
            globalSemaphore.SynchronizeThread(WriteNewNetworkSettingsToLiveNetwork);
            return _result;
        }

        /// <summary>
        /// Same hand-off for the existing-network writer; PutNetwork treats any non-null result as
        /// a connection failure.
        /// </summary>
        private IHttpActionResult WriteExistingNetworkSettingsToLiveNetwork(NetworkInfoDto newNetwork)
        {
            var globalSemaphore = _serviceBus.GetService<GlobalSemaphoreService>();
            _networkInfo = newNetwork;
            globalSemaphore.SynchronizeThread(WriteExistingNetworkSettingsToLiveNetwork);
            return _result;
        }

        /// <summary>
        /// PUT move-network-loggers-to-new-gateway moves loggers from the network with oldGatewaySn
        /// to the one with newGatewaySn. A null serialNumbersToMove moves every node, and the
        /// supervisor node is always skipped.
        /// </summary>
        [System.Web.Http.AcceptVerbs("PUT")]
        [Route("move-network-loggers-to-new-gateway")]
        public void MoveLoggersToDifferentNetwork(uint oldGatewaySn, uint newGatewaySn, List<string> serialNumbersToMove)
        {
            _result = null;

            var networkRepo = _geoNetworkInfoRepository;
            var nodeRepo = _geoNodeInfoRepository;
            var allNetworks = networkRepo.GetAllNetworkInfos().ToList();
            var currentNetwork = allNetworks.FirstOrDefault(n => n.SerialNumber == oldGatewaySn);
            var newNetwork = allNetworks.FirstOrDefault(n => n.SerialNumber == newGatewaySn);
            // Both networks must be stored; a missing one throws before anything changes.
            if (currentNetwork == null || newNetwork == null)
            {
                throw new ApplicationException("USERREMINDER  One or more networks for the desired operation does not exist");
            }

            // If either connection contains "token:", the two connection strings must be
            // identical; between two networks without a token no check applies.
            if ( currentNetwork.Connection.Contains("token:")  ||  newNetwork.Connection.Contains("token:" ) )
                if ( currentNetwork.Connection != newNetwork.Connection )
                throw new ApplicationException("USERREMINDER  Loggers on hosted networks can only be moved to a network with the same token.");

            var nodes = nodeRepo.GetNodeInfos(currentNetwork);
            foreach (var node in nodes)
            {
                // A node not in the list is skipped before the supervisor check runs.
                if (serialNumbersToMove != null && !serialNumbersToMove.Contains(node.SerialNumber))
                {
                    continue;
                }
                if (((GeoNetSensorHostInfo)node).IsNetworkSupervisor)
                {
                    continue;
                }

                // Each moved node gets the new serial and NetworkId and is saved; its export
                // sensor records are re-pointed to the new network, and it is then removed from
                // the old network's running service.
                node.HostSubType = $"{newNetwork.SerialNumber}";
                ((GeoNetSensorHostInfo)node).NetworkId = newNetwork.NetworkId;
                nodeRepo.UpsertHostInfo(node);

                var exports = _geoNetSensorInfoRepository.GetSensorsForExportByHost(node.HostId);
                foreach (var export in exports)
                {
                    export.NetworkId = newNetwork.NetworkId;
                    _geoNetSensorInfoRepository.UpsertSensorExport(export);
                }

                GeoNetSensorNetworkService.RemoveSensorHost(_serviceBus, currentNetwork, node.SerialNumber);
            }
        }

        /// <summary>
        /// GET addLoggers matches the service by NetworkId.ToString(), which yields the lowercase
        /// hyphenated form, so networkId must arrive that way to match. With no match it throws
        /// NetworkServiceNotCreatedForGeoNetNetworkException.
        /// </summary>
        [System.Web.Http.AcceptVerbs("GET")]
        [Route("addLoggers")]
        public void AddLoggers(string networkId, uint serialNumber)
        {
            var geoNetNetworkService = _serviceBus.GetServices<GeoNetSensorNetworkService>()
                                                 .FirstOrDefault(service => service.NetworkInfo.NetworkId.ToString() == networkId);
            if (geoNetNetworkService != null)
                geoNetNetworkService.AddLoggersToDB(serialNumber);
            else
                throw new NetworkServiceNotCreatedForGeoNetNetworkException();
        }

        /// <summary>
        /// Builds a DeleteHost operation from the download, node, sensor, series assignment and
        /// alert repositories and runs its Delete under the global semaphore, as network deletes
        /// do.
        /// </summary>
        private void DeleteHost(Guid hostId)
        {
            var globalSemaphore = _serviceBus.GetService<GlobalSemaphoreService>();
            var del = new DeleteHost(
                                     _downloadRepository,
                                     _geoNodeInfoRepository,
                                     _geoNetSensorInfoRepository,
                                     _geoNetSeriesAssignmentRepository,
                                     _alertInfoRepository,
                                     hostId);
            globalSemaphore.SynchronizeThread(del.Delete);
        }
    }
}
