/*
 * Exposes HTTP endpoints under api/geonet/lc2s for LC2 data loggers: creating, attaching and
 * importing logger records, reading and writing device settings, pulling readings, and a live
 * monitor mode. Most actions load an LCSensorHostInfo from the host repository and then open a
 * fresh LC2Proxy with that host's connection and baud rate inside a using block, so each device
 * session lasts one request. Record creation goes through the base class's PutLC with type info
 * looked up from LC2DeviceTypeInfo.LC2DeviceTypeToTypeInfo. Monitor mode shares static state on
 * LC2Listener: monitorenable sets the date format, time format and ID flag that monitorarrays
 * later parses with, and monitordisable shuts the listener down. Exceptions meant to be shown to
 * the user carry a leading "USERREMINDER " marker, which GetTestReading checks before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Http;
using Agent.Core.Alerts;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.General;
using Agent.GeoNet.HttpApi.DTO;
using Agent.GeoNet.LC2;
using Agent.GeoNet.LC4;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using GK_LC_Lib;
using GK_LC_Lib.SimplifiedComm;

namespace Agent.GeoNet.HttpApi.Controllers
{
    [RoutePrefix("api/geonet/lc2s")]
    public class LC2sController : LCsControllerBase
    {
        
        public LC2sController(Core.Services.IApplicationServiceBus serviceBus,
                              IGeoNetSensorNetworkInfoRepository networkRepository,
                              ISensorHostReadingRepository geoNetReadingRepository,
                              IDownloadRepository downloadRepository,
                              ISensorHostInfoRepository hostRepository,
                              IGeonetSensorInfoRepository geoNetSensorInfoRepository,
                              IGeoNetSeriesAssignmentInfoRepository seriesAssignmentRepository,
                              ISensorHostAlertInfoRepository alertRepository,
                              ILogWriter logWriter)
            : base(serviceBus, networkRepository, geoNetReadingRepository, downloadRepository, hostRepository, geoNetSensorInfoRepository, seriesAssignmentRepository, alertRepository, logWriter)
        {
        }

        /// <summary>
        /// Builds an unsaved DTO for the project, tagged with the GKLC4 host type that the host
        /// lookups in this controller filter on; the other create endpoints start from it.
        /// </summary>
        [Route("project/{projectId:Guid}/getdefaultlc2")]
        public LCSensorHostDto GetDefaultLC2(Guid projectId)
        {
            return new LCSensorHostDto(projectId, HostType.GKLC4); 
        }
        
        /// <summary>
        /// Saves the record first and contacts the device afterwards, so if SetId fails the host
        /// record is already stored. The record is read back after PutLC so that SetId writes the
        /// Lc2Id as it was stored; the DTO's own Lc2Id is never set from the request here. Looking
        /// up an unknown device type in LC2DeviceTypeToTypeInfo throws before anything is saved.
        /// </summary>
        [Route("newlc2")]
        public Guid PutNewLC2(NewLoggerData data, Guid projectId)
        {
            var lc = GetDefaultLC2(projectId);
            lc.Name = data.Name;
            lc.Connection = data.Connection;
            lc.BaudRate = data.BaudRate;
            lc.DeviceType = data.DeviceType;

            var deviceType = GeoNetSensorHostInfo.HostDeviceType(data.DeviceType);
            var typeInfo = LC2DeviceTypeInfo.LC2DeviceTypeToTypeInfo[deviceType];

            Guid hostId = PutLC(lc, typeInfo);

            LCSensorHostInfo lcHost = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);

            using (var lc2Proxy = new LC2Proxy(lcHost.Connection, lcHost.BaudRate))
            {
                lc2Proxy.SetId(lcHost.Lc2Id);
            }

            return hostId;
        }

        /// <summary>
        /// Creates a record without touching the device. PendingChanges is set to true, and
        /// PutUpload clears it once the configuration has been written to the logger.
        /// </summary>
        [Route("detachedlc2")]
        public Guid PutDetachedLC2(NewLoggerData data, Guid projectId)
        {
            var lc = GetDefaultLC2(projectId);
            lc.Lc2Id = data.LC2Id;
            lc.Name = data.Name;
            lc.Connection = data.Connection;
            lc.BaudRate = data.BaudRate;
            lc.DeviceType = data.DeviceType;
            lc.PendingChanges = true;
            var deviceType = GeoNetSensorHostInfo.HostDeviceType(data.DeviceType);
            var typeInfo = LC2DeviceTypeInfo.LC2DeviceTypeToTypeInfo[deviceType];

            return PutLC(lc, typeInfo);
        }
        
        /// <summary>
        /// Checks that the connected logger reports the same device type as the DTO before changing
        /// anything, so a mismatch throws with its own message and writes nothing. IDs from
        /// GetNewLoggerData have "AG" replaced with "DL"; this reverses that, replacing every "DL"
        /// in the ID with "AG".
        /// </summary>
        [Route("attachlc2")]
        [AcceptVerbs("PUT")]
        public LCSensorHostDto AttachLC2(LCSensorHostDto lcDto)
        {
            using (var lc2Proxy = new LC2Proxy(lcDto.Connection, lcDto.BaudRate))
            {
                var typeForUi = GeoNetSensorHostInfo.HostDeviceType(lcDto.DeviceType);
                var typeInfo = LC2DeviceTypeInfo.LC2DeviceTypeToTypeInfo[typeForUi];
                var typeOfDevice = lc2Proxy.GetDataLoggerStatus().Lc2DeviceType;
                if(typeOfDevice != typeForUi)
                    throw new ApplicationException(
                        $"USERREMINDER Types do not match, create a logger of type '{typeOfDevice}'" +
                        $" to attach to the logger on {lcDto.Connection}");
                lcDto.Lc2Id = lcDto.Lc2Id.Replace("DL", "AG");
                // Any failure while reading the old ID, writing the new one or saving the record
                // is replaced by one generic user message. The device ID is written before the
                // record is saved, so a save failure can leave the new ID on the device.
                try
                {
                    ApplicationLog.QuickLog($"Setting {lc2Proxy.GetId()} to {lcDto.Lc2Id}");
                    lc2Proxy.SetId(lcDto.Lc2Id);
                    PutLC(lcDto, typeInfo);
                }
                catch (Exception)
                {
                    throw new ApplicationException("USERREMINDER Could not set the logger Id");
                }
            }
            
            return lcDto;
        }

        /// <summary>
        /// Maps the DTO's device type string to a key for the type-info table and saves through the
        /// base class, returning the host ID that PutLC returns.
        /// </summary>
        [Route("")]
        public Guid PutLC2(LCSensorHostDto lcDto)
        {
            var deviceType = GeoNetSensorHostInfo.HostDeviceType(lcDto.DeviceType);
            var typeInfo = LC2DeviceTypeInfo.LC2DeviceTypeToTypeInfo[deviceType];
            return PutLC(lcDto, typeInfo);
        }

        /// <summary>
        /// Creates a host record from the settings already on a connected logger, then fills its
        /// sensor records from the device's channel setup. The proxy opens with a null ID and stays
        /// open for the whole import, including the save.
        /// </summary>
        [Route("createfromdownload")]
        public Guid PutCreateFromDownload(NewLoggerData newLoggerData, Guid projectId)
        {
            LCSensorHostDto lcDto = new LCSensorHostDto(projectId, HostType.GKLC4)
            {
                Lc2Id = newLoggerData.LC2Id,
                Name = newLoggerData.Name,
                DeviceType = newLoggerData.DeviceType,
                BaudRate = newLoggerData.BaudRate,
                Connection = newLoggerData.Connection
            };
            
            // The device type string must name a DeviceType enum member; otherwise nothing is
            // contacted or saved.
            if (!Enum.TryParse(newLoggerData.DeviceType, out DeviceType deviceType))
                throw new ApplicationException($"Unknown device type '{newLoggerData.DeviceType}'");
            
            using (LC2Proxy lc2Proxy = new LC2Proxy(deviceType, newLoggerData.Connection,
                                                           newLoggerData.BaudRate, null))
            {
                CmdStatus status = lc2Proxy.GetDataLoggerStatus();
                lcDto.LogInterval.SingleIntervalSeconds = (uint)status.ScanInterval;
                // The interval type is Table when the device reports log intervals enabled,
                // otherwise Single.
                lcDto.LogInterval.Type = status.LogIntervalsEnabled
                                             ? LogIntervalType.Table
                                             : LogIntervalType.Single;
                lcDto.LogStartTime = status.LoggingStartTime;
                // A start or stop time counts as enabled only when the status text holds "ST"
                // followed by hh:mm somewhere in it, for example "ST08:30"; null or any other text
                // leaves it disabled.
                lcDto.LogStartTimeEnabled = lcDto.LogStartTime != null &&
                                            Regex.IsMatch(status.LoggingStartTime, @"ST\d\d:\d\d");
                lcDto.LogStopTime = status.LoggingStopTime;
                lcDto.LogStopTimeEnabled = status.LoggingStopTime != null &&
                                           Regex.IsMatch(status.LoggingStopTime, @"ST\d\d:\d\d");
                lcDto.MemoryWrap = lc2Proxy.IsMemoryWrappingEnabled();
                // True only when the device reports exactly 16000 as its maximum reading count.
                lcDto.MaxLC2SingleReadings16000 = lc2Proxy.GetMaxReadings() == 16000;

                // Table rows are added in ascending interval Number, so the stored table keeps the
                // device's numbering order whatever order the intervals are returned in.
                foreach (var interval in lc2Proxy.GetLogarithmicIntervals().Intervals.OrderBy(i => i.Number))
                {
                    lcDto.LogInterval.IntervalTable.Add(new IntervalTableEntry()
                    {
                        IntervalSeconds = (uint)interval.Length,
                        Iterations = (uint)interval.Iterations
                    });    
                }
                
                // The record must be saved first so its sensor records exist; the two helpers
                // below load those sensors by host ID and update them. GK_LC2_K2_SMALL is read as
                // one channel, and every other type is read through the multiplexer status.
                Guid hostId = PutLC2(lcDto);
                LCSensorHostInfo lcHost = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
                if (lcDto.DeviceType == DeviceType.GK_LC2_K2_SMALL.ToString())
                {
                    GetSingleSensorConfigFromLC2(lc2Proxy, lcHost, newLoggerData);
                }
                else
                {
                    GetMultipleSensorConfigFromLC2(lc2Proxy, lcHost, newLoggerData);
                }

                return hostId;
            }
        }

        /// <summary>
        /// Copies the device's single channel setup onto the first sensor of the host whose raw
        /// data location is a reading; First throws when there is none. Exactly one of linear or
        /// polynomial is enabled, following channel.IsLinear.
        /// </summary>
        private void GetSingleSensorConfigFromLC2(LC2Proxy lc2Proxy, LCSensorHostInfo lcHost,
                                                                   NewLoggerData newLoggerData)
        {
            var channel = lc2Proxy.GetSingleChannelGage();

            var sensor = _geoNetSensorInfoRepository.GetSensorInfoForNode(lcHost.HostId)
                         .First(s => s.MappingRawDataLocation.IsReading());
            sensor.LCSensorType = MapGageTypeToGageName(channel.GageType);
            sensor.LCChannelNumber = 1;
            sensor.LinearEnabled = channel.IsLinear;
            sensor.PolynomialEnabled = !channel.IsLinear;
            if (channel.IsLinear)
            {
                sensor.LinearGageFactor = channel.Factor;
                sensor.Offset = channel.Offset;
                sensor.ZeroReading = channel.Zero;
                // R1R0 values come from the request; only the first one is used here, and only
                // when the array is not empty.
                if (newLoggerData.R1R0.Length > 0)
                    sensor.LC_R1_R0 = newLoggerData.R1R0[0];
            }
            else
            {
                // Polynomial A and B are divided by one million and by one thousand before they
                // are stored, and C is stored as read; the multi-channel path scales them the same
                // way.
                sensor.PolynomialA = channel.PolyA / 1_000_000; //1,000,000
                sensor.PolynomialB = channel.PolyB / 1_000; //1,000
                sensor.PolynomialC = channel.PolyC;
            }

            _geoNetSensorInfoRepository.UpsertSensorInfo(sensor);

            UpdateAssignment(sensor.SensorInfoId);
        }

        /// <summary>
        /// Updates each reading sensor of the host from the multiplexer channel that matches it,
        /// saves it and moves its series assignment start date back.
        /// </summary>
        private void GetMultipleSensorConfigFromLC2(LC2Proxy lc2Proxy, LCSensorHostInfo lcHost,
                                                    NewLoggerData newLoggerData)
        {
            var multiplexerStatus = lc2Proxy.GetMultiplexerStatus();

            var sensors = _geoNetSensorInfoRepository.GetSensorInfoForNode(lcHost.HostId)
                                                     .Where(s => s.MappingRawDataLocation.IsReading()).ToList();

            // idx is the sensor's position in the filtered list. It indexes R1R0, so R1R0 values
            // are matched by list order, not by channel number.
            int idx = -1;
            foreach (var sensor in sensors)
            {
                idx++;
                // Device channels count from 1 and PartialIndex counts from 0, so PartialIndex 0
                // matches channel 1. First throws when no channel matches.
                var channel = multiplexerStatus.Channels
                             .First(c => c.Channel - 1 == sensor.MappingRawDataLocation.PartialIndex);
                sensor.LCSensorType = MapGageTypeToGageName(channel.Type);
                sensor.LCChannelNumber = channel.Channel;
                // The channel's Enabled flag goes onto whichever mode it uses, and the other mode
                // is turned off.
                if (channel.IsLinear)
                {
                    sensor.LinearEnabled = channel.Enabled;
                    sensor.PolynomialEnabled = false;
                    sensor.LinearGageFactor = channel.Factor;
                    sensor.Offset = channel.Offset;
                    sensor.ZeroReading = channel.Zero;
                    if (newLoggerData.R1R0.Length > idx)
                        sensor.LC_R1_R0 = newLoggerData.R1R0[idx];
                }
                else
                {
                    sensor.LinearEnabled = false;
                    sensor.PolynomialEnabled = channel.Enabled;
                    sensor.PolynomialA = channel.PolyA / 1_000_000; //1,000,000
                    sensor.PolynomialB = channel.PolyB / 1_000; //1,000
                    sensor.PolynomialC = channel.PolyC;
                }

                // A disabled channel leaves both modes off. For example, a disabled linear channel
                // gives LinearEnabled false and PolynomialEnabled false, and it then ends up with
                // LinearEnabled true, so each saved sensor keeps at least one mode enabled.
                if (!sensor.LinearEnabled && !sensor.PolynomialEnabled)
                    sensor.LinearEnabled = true;

                _geoNetSensorInfoRepository.UpsertSensorInfo(sensor);

                UpdateAssignment(sensor.SensorInfoId);
            }
        }

        /// <summary>
        /// Gage type 1, or any type with no entry in SensorMappings.SensorTypes, maps to "4500".
        /// Otherwise it returns the key of the first entry whose Type equals the code; when nothing
        /// matches, FirstOrDefault yields a default pair with a null key, which triggers the
        /// fallback.
        /// </summary>
        private string MapGageTypeToGageName(int gageType)
        {
            if(gageType == 1)
                return "4500";
            var sensorType = SensorMappings.SensorTypes.FirstOrDefault(t => t.Value.Type == gageType).Key;
            if (sensorType == null)
                return "4500";
            return sensorType;
        }

        /// <summary>
        /// Sets the sensor's series assignment to start 365 days before the current UTC time and
        /// saves it. GetAssignment's result is used without a null check.
        /// </summary>
        private void UpdateAssignment(Guid sensorId)
        {
            var assignment = _seriesAssignmentRepository.GetAssignment(sensorId.ToString());
            assignment.StartDate = DateTime.UtcNow.Subtract(new TimeSpan(365, 0, 0, 0));
            _seriesAssignmentRepository.UpsertAssignment(assignment);
        }

        /// <summary>
        /// Lists every device type info in the LC2 type table.
        /// </summary>
        [Route("lc2types")]
        public IEnumerable<IDeviceTypeInfo> GetLC2Types()
        {
            return LC2DeviceTypeInfo.LC2DeviceTypeToTypeInfo.Select(m => m.Value);
        }

        /// <summary>
        /// Builds one ServerType for each SensorMappings.SensorTypes entry from its key and
        /// description, passing null and 0 for the remaining arguments.
        /// </summary>
        [Route("lc2sensortypes")]
        public List<ServerType> GetLC2SensorTypes()
        {
            return new List<ServerType>(SensorMappings.SensorTypes.Select(m => new ServerType(m.Key, m.Value.Description, null, 0)));
        }

        /// <summary>
        /// Builds one LCThermistorType for each key/value pair in the thermistor table.
        /// </summary>
        [Route("lc2thermistortypes")]
        public List<LCThermistorType> GetLC2ThermistorTypes()
        {
            return new List<LCThermistorType>(SensorMappings.LC2ThermistorTypes.Select(m => new LCThermistorType(m.Key, m.Value)));
        }

        /// <summary>
        /// Deletion is done entirely by the base class's DeleteLC; the device is not contacted.
        /// </summary>
        [Route("{lc2id:Guid}")]
        public IHttpActionResult DeleteLC2(Guid lc2id)
        {
            DeleteLC(lc2id);
            return Ok();
        }
        
        /// <summary>
        /// With lc2Type "Detect", the fields are filled from the connected logger. Any other value
        /// describes a logger that is not yet set up, and the device is not contacted.
        /// </summary>
        [Route("newloggerdata")]
        public NewLoggerData GetNewLoggerData(string connection, uint baudRate, string lc2Type)
        {
            if (lc2Type == "Detect")
            {
                using (LC2Proxy lc2Proxy = new LC2Proxy(connection, baudRate))
                {
                    NewLoggerData data = new NewLoggerData { LC2Id = lc2Proxy.GetId()};

                    CmdStatus status = lc2Proxy.GetDataLoggerStatus();
                    data.DeviceType = status.Lc2DeviceType.ToString();
                    data.Connection = connection;
                    data.BaudRate = baudRate;
                    // A blank device ID cannot be matched to a record, so the data is returned
                    // without HostId.
                    if (string.IsNullOrWhiteSpace(data.LC2Id))
                        return data;
                    
                    // Every host of type GKLC4 is cast to LCSensorHostInfo, and the first one
                    // whose Lc2Id equals the device ID supplies HostId and DatabaseName.
                    var host = _hostRepository.GetHostInfos(HostType.GKLC4.ToString())
                                              .FirstOrDefault(h => ((LCSensorHostInfo) h).Lc2Id == data.LC2Id);
                    if (host == null)
                        return data;

                    data.HostId = host.HostId;
                    data.DatabaseName = host.Name;
                    return data;
                }
            }
            else
            {
                // A new ID gets every "AG" replaced with "DL"; AttachLC2 and the
                // LogviewImporter-free paths turn it back when the ID is written to a device.
                string id = LCSensorHostInfo.GetNewID();
                NewLoggerData data = new NewLoggerData { LC2Id = id.Replace("AG","DL")};
                var deviceType = LC2DeviceTypeInfo.DeviceTypeFromSimpleDescription(lc2Type);
                data.DeviceType = deviceType.ToString();
                data.Connection = connection;
                data.BaudRate = baudRate;

                return data;
            }
        }

        /// <summary>
        /// Reports the device ID status, clock, logging state and firmware version. Any failure,
        /// including one in CheckId, is logged in full and rethrown as a user message that contains
        /// the original message.
        /// </summary>
        [Route("lc2currentdata/{hostId:Guid}")]
        public LCCurrentDataDto GetLC2CurrentData(Guid hostId)
        {
            LCSensorHostInfo host = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
            using(LC2Proxy lc2Proxy = new LC2Proxy(host.DeviceTypeAsEnum(), host.Connection, host.BaudRate, host.Lc2Id))
            {
                try
                {
                    LCCurrentDataDto rtn = CheckId(lc2Proxy, host);
                    rtn.lcRtc = lc2Proxy.GetCurrentTime();
                    rtn.logging = lc2Proxy.GetLogging();
                    rtn.firmwareVersion = lc2Proxy.GetFirmwareVersion();
                    // Logs Waker.DrainCount whenever it is above zero.
                    if (Waker.DrainCount > 0)
                        ApplicationLog.UseGlobalLogger(MessageLevel.Message, "LC2sController",
                                                       $"Waker Drain count: {Waker.DrainCount}");
                    return rtn;
                }
                catch (Exception e)
                {
                    ApplicationLog.UseGlobalLogger(MessageLevel.Message, "LC2sController",
                                                   $"Exception getting current data: {e}");
                    throw new ApplicationException(
                        $"USERREMINDER Unable to retrieve current status from LC2.  Verify connection settings are correct. {e.Message} ");
                }
            }
        }

        /// <summary>
        /// The proxy opens without an ID, so the check below is done here: a blank device ID or one
        /// equal to the stored Lc2Id is accepted, and any other ID stops the reset before anything
        /// changes. Logging is stopped before the memory pointers are reset. Deleting the download
        /// info afterwards makes GetLastReadArray return 0 for this host.
        /// </summary>
        [Route("resetmemory/{hostId:Guid}")]
        public IHttpActionResult PutResetMemory(Guid hostId)
        {
            LCSensorHostInfo host = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            using (LC2Proxy lc2Proxy =
                new LC2Proxy(host.DeviceTypeAsEnum(), host.Connection, host.BaudRate, null))
            {
                var idInDevice = lc2Proxy.GetId();
                if (!String.IsNullOrWhiteSpace(idInDevice) && idInDevice != host.Lc2Id)
                    throw new ApplicationException("USERREMINDER LC2 ID is non-empty and does not match Agent logger's ID");
                lc2Proxy.SetLogging(false);
                lc2Proxy.ResetMemPointers();
                _downloadRepository.DeleteDownloadInfo(hostId);
            }
            return Ok();
        }

        /// <summary>
        /// Reports the ID read from the device and whether it fits this host. An exact match counts
        /// as a match, and so does an empty device ID when the host has never been downloaded.
        /// Otherwise the status is bad, and the non-deleted GKLC4 hosts are searched for one that
        /// owns that ID. The first one found fills existingHostId and hostName; if none is found,
        /// both stay unset.
        /// </summary>
        LCCurrentDataDto CheckId(LC2Proxy lc2Proxy, LCSensorHostInfo host)
        {
            LCCurrentDataDto returnObj = new LCCurrentDataDto();
            returnObj.Id = lc2Proxy.GetId();

            bool neverDownloaded = _downloadRepository.GetDownloadInfo(host.HostId) == null;
            
            if (returnObj.Id == host.Lc2Id)
                returnObj.idStatus = LCCurrentDataDto.IDStatus.match.ToString();
            else if(string.IsNullOrEmpty(returnObj.Id) && neverDownloaded)
                returnObj.idStatus = LCCurrentDataDto.IDStatus.match.ToString();
            else
            {
                returnObj.idStatus = LCCurrentDataDto.IDStatus.bad.ToString();
                var hosts = _hostRepository.GetAllButDeletedHostInfos();
                foreach (var otherHost in hosts)
                {
                    if (otherHost.HostType == HostType.GKLC4.ToString())
                    {
                        var lc2Host = (LCSensorHostInfo) otherHost;
                        if (lc2Host.Lc2Id == returnObj.Id)
                        {
                            returnObj.existingHostId = lc2Host.HostId;
                            returnObj.hostName = lc2Host.Name;
                            return returnObj;
                        }  
                    }
                }
            }
            return returnObj;
        }

        /// <summary>
        /// Takes the first five LC2 readings in the order the repository returns them, then
        /// reverses them before conversion.
        /// </summary>
        [Route("lastreadings/{hostId:Guid}")]
        public List<DataSeries> GetLastReadings(Guid hostId)
        {
            List<LCDataReading> data = new List<LCDataReading>();
            data.AddRange(_readingRepository.GetReadings<LC2DataReading>(hostId).Take(5).ToList());
            data.Reverse();
            var readings = new List<ISensorHostReading>(data);
            return ConvertReadingsToDataSeries(hostId, readings);
        }

        /// <summary>
        /// startDate is converted to UTC before the query, so a value with an unspecified kind is
        /// treated as local time. The range has no upper bound because it ends at
        /// DateTime.MaxValue.
        /// </summary>
        [Route("daterangereadings/{hostId:Guid}/{startDate:DateTime}")]
        public List<DataSeries> GetDateRangeReadings(Guid hostId, DateTime startDate)
        {
            startDate = startDate.ToUniversalTime();
            List<ISensorHostReading> readings =
                new List<ISensorHostReading>(_readingRepository.GetReadingsList<LC2DataReading>(hostId, startDate, DateTime.MaxValue, false));
            return ConvertReadingsToDataSeries(hostId, readings);
        }

        [Route("pollstatus/{hostId:Guid}")]
        public PollHostStatusDto GetLC2PollStatus(Guid hostId)
        {
            return GetPollStatus(hostId);
        }
        
        /// <summary>
        /// The host is queued before FireNow so the triggered poll includes it.
        /// </summary>
        [Route("pollnow/{hostId:Guid}")]
        public void PutPollNow(Guid hostId)
        {
            var service = _serviceBus.GetService<LCPollingService>();
            service.AddHostToPoll(hostId);
            service.FireNow();
        }

        [Route("cancelpoll/{hostId:Guid}")]
        public void PutCancelPoll(Guid hostId)
        {
            _serviceBus.GetService<LCPollingService>().RemoveHostToPoll(hostId);
        }

        /// <summary>
        /// Takes one reading through LCTestReader while the proxy is open. The proxy is closed
        /// before the readings are converted.
        /// </summary>
        [Route("testreading/{hostId:Guid}")]
        public List<DataSeries> GetTestReading(Guid hostId)
        {
            LCSensorHostInfo hostInfo = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
            LCTestReader testReader = new LCTestReader(hostInfo, _geoNetSensorInfoRepository,
                                                            _seriesAssignmentRepository);
            try
            {
                List<ISensorHostReading> readings;
                using (ILCProxy proxy = new LC2Proxy(hostInfo.DeviceTypeAsEnum(), hostInfo.Connection, hostInfo.BaudRate, hostInfo.Lc2Id))
                {
                    readings = new List<ISensorHostReading> {testReader.GetReading(proxy)};
                }
                
                return ConvertTestReadings(readings, testReader);
            }
            catch (Exception e)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Message, "LC2sController", "GetTestReading exception: " + e);
                // Exceptions whose message starts with the user marker are rethrown with their
                // stack intact. All others are logged and turn into an empty list.
                if (e.Message.StartsWith("USERREMINDER "))
                    throw;
                return new List<DataSeries>();
            }
        }

        /// <summary>
        /// This and the three export option endpoints below pass through to the base class
        /// unchanged.
        /// </summary>
        [Route("lcexportfiletypes")]
        public List<ServerType> GetLC2ExportFileTypes()
        {
            return GetLCExportFileTypes();
        }

        [Route("lcexportdateformats")]
        public List<ServerType> GetLC2ExportDateFormats()
        {
            return GetLCExportDateFormats();
        }

        [Route("lcexporttimeformats")]
        public List<ServerType> GetLC2ExportTimeFormats()
        {
            return GetLCExportTimeFormats();
        }

        [Route("lcexportseparators")]
        public List<ServerType> GetLC2ExportSeparators()
        {
            return GetLCExportSeparators();
        }
        
        [Route("exportnow/{hostId:Guid}")]
        public void PutLC2ExportNow(Guid hostId)
        {
            PutExportNow(hostId);
        }
        [Route("exportstatus/{hostId:Guid}")]
        public bool GetLC2ExportStatus(Guid hostId)
        {
            return GetExportStatus(hostId);
        }

        /// <summary>
        /// Returns the server's clock in UTC, not the logger's clock.
        /// </summary>
        [Route("currenttime")]
        public DateTime GetCurrentTime()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Returns the main voltage followed by the lithium voltage. Logging is paused only if it
        /// was running, and the finally block restarts it even when a voltage read throws.
        /// </summary>
        [Route("batteries/{hostId:Guid}")]
        public List<double?> GetLC2Batteries(Guid hostId)
        {
            List<double?> batteries = new List<double?>();

            LCSensorHostInfo hostInfo = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
            using (LC2Proxy proxy = new LC2Proxy(hostInfo.DeviceTypeAsEnum(), hostInfo.Connection, hostInfo.BaudRate, hostInfo.Lc2Id))
            {
                bool wasLogging = proxy.GetLogging();
                if (wasLogging)
                    proxy.SetLogging(false);
                try
                {
                    batteries.Add(proxy.GetMainVoltage());
                    batteries.Add(proxy.GetLithiumVoltage());
                }
                finally
                {
                    if (wasLogging)
                        proxy.SetLogging(true);
                }
            }

            return batteries;
        }

        /// <summary>
        /// Reads the device's trap count, opening the proxy with the stored Lc2Id.
        /// </summary>
        [Route("trapcount/{hostId:Guid}")]
        public uint GetTrapCount(Guid hostId)
        {
            LCSensorHostInfo hostInfo = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
            using (LC2Proxy lc2Proxy =
                new LC2Proxy(hostInfo.DeviceTypeAsEnum(), hostInfo.Connection, hostInfo.BaudRate, hostInfo.Lc2Id))
            {
                return lc2Proxy.GetTrapCount();
            }
        }

        [Route("cleartrapcount/{hostId:Guid}")]
        public IHttpActionResult PutClearTrapCount(Guid hostId)
        {
            LCSensorHostInfo hostInfo = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
            using (LC2Proxy proxy =
                new LC2Proxy(hostInfo.DeviceTypeAsEnum(), hostInfo.Connection, hostInfo.BaudRate, hostInfo.Lc2Id))
            {
                proxy.ClearTrapCount();
            }

            return Ok();
        }

        /// <summary>
        /// Sends a reset to the logger, opening the proxy with the stored Lc2Id.
        /// </summary>
        [Route("resetlc/{hostId:Guid}")]
        public IHttpActionResult PutResetLC2(Guid hostId)
        {
            LCSensorHostInfo hostInfo = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
            using (ILCProxy proxy =
                new LC2Proxy(hostInfo.DeviceTypeAsEnum(), hostInfo.Connection, hostInfo.BaudRate, hostInfo.Lc2Id))
            {
                proxy.ResetLC();
            }
            return Ok();
        }

        /// <summary>
        /// The proxy opens with a null ID, and the returned text is whatever LogDebugInfo produces.
        /// </summary>
        [Route("logdebug/{hostId:Guid}")]
        public string PutDebug(Guid hostId)
        {
            LCSensorHostInfo hostInfo = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
            using (ILCProxy proxy =
                new LC2Proxy(hostInfo.DeviceTypeAsEnum(), hostInfo.Connection, hostInfo.BaudRate, null))
            {
                return proxy.LogDebugInfo();
            }
        }

        [Route("upload/{hostId:Guid}")]
        public IHttpActionResult PutUpload(Guid hostId)
        {
            LCSensorHostInfo hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            // A host that has never been uploaded is opened without an ID. The flags are cleared
            // and saved only after Upload returns, so a failed upload leaves PendingChanges and
            // NeverUploaded as they were.
            var lc2Id = hostInfo.NeverUploaded ? null : hostInfo.Lc2Id;
            List<IGeoNetSensorInfo> sensorInfos = _geoNetSensorInfoRepository.GetSensorInfoForNode(hostId);
            using (LC2Proxy lc2Proxy =
                new LC2Proxy(hostInfo.DeviceTypeAsEnum(), hostInfo.Connection, hostInfo.BaudRate, lc2Id))
            {
                new LC2Uploader(hostInfo, lc2Proxy, sensorInfos).Upload();

                hostInfo.PendingChanges = false;
                hostInfo.NeverUploaded = false;
                _hostRepository.UpsertHostInfo(hostInfo);
            }
            return Ok();
        }

        [Route("lcsensortypes")]
        public void PutLCSensorTypesLC2(List<LCSensorType> sensorThermTypes)
        {
            PutLCSensorTypes(sensorThermTypes);
        }

        /// <summary>
        /// Pauses logging and waits one second before writing the clock, then restarts logging in a
        /// finally block. The time written is the server's local DateTime.Now. If the logging state
        /// read back afterwards differs from the state before, the user is asked to check the
        /// logger.
        /// </summary>
        [Route("settime/{hostId:Guid}")]
        public IHttpActionResult PutSetTime(Guid hostId)
        {
            LCSensorHostInfo hostInfo = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
            using (ILCProxy proxy = new LC2Proxy(hostInfo.DeviceTypeAsEnum(), hostInfo.Connection, hostInfo.BaudRate, null))
            {
                var logging = proxy.GetLogging();
                if (logging)
                {
                    proxy.SetLogging(false);
                    Thread.Sleep(1000);
                }
                try
                {
                    proxy.SetCurrentTime(DateTime.Now);
                }
                finally
                {
                    if (logging)
                        proxy.SetLogging(true);
                }
                if(logging != proxy.GetLogging())
                    throw new ApplicationException("USERREMINDER Please check that the logger is in the desired state. The logger was active while trying to set the time.");
            }
            return Ok();
        }

        [Route("setlogging/{hostId:Guid}/{logging}")]
        public IHttpActionResult PutSetLogging(Guid hostId, bool logging)
        {
            LCSensorHostInfo hostInfo = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
            // The stored ID is passed only when logging is being turned on; turning it off opens
            // the proxy with a null ID.
            var lc2Id = logging ? hostInfo.Lc2Id : null;
            using (ILCProxy proxy = new LC2Proxy(hostInfo.DeviceTypeAsEnum(), hostInfo.Connection, hostInfo.BaudRate, lc2Id))
            {
                proxy.SetLogging(logging);
            }
            return Ok();
        }

        [Route("clearid/{hostId:Guid}")]
        public IHttpActionResult PutClearId(Guid hostId)
        {
            LCSensorHostInfo hostInfo = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
            using (LC2Proxy proxy = new LC2Proxy(hostInfo.DeviceTypeAsEnum(), hostInfo.Connection, hostInfo.BaudRate, null))
            {
                // Clears the ID by writing a single space. PutResetMemory and GetNewLoggerData
                // treat a whitespace-only ID as blank.
                proxy.SetId(" ");
            }

            return Ok();
        }

        [Route("setid/{hostId:Guid}")]
        public IHttpActionResult PutSetId(Guid hostId)
        {
            // Writes the stored Lc2Id to the device, opening the proxy with a null ID.
            LCSensorHostInfo hostInfo = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
            using (LC2Proxy proxy = new LC2Proxy(hostInfo.DeviceTypeAsEnum(), hostInfo.Connection, hostInfo.BaudRate, null))
            {
                proxy.SetId(hostInfo.Lc2Id);
            }

            return Ok();
        }

        /// <summary>
        /// The new rate is saved before the device is told about it, so the record shows the new
        /// rate even if the device change fails. The command is sent at the old rate. Any exception
        /// from that step is taken to mean the logger switched rate without answering, and the
        /// follow-up session at the new rate wakes it and waits for it with VerifyAwake(-1).
        /// </summary>
        [Route("setbaudrate/{hostId:Guid}")]
        public IHttpActionResult PutSetBaudRate(Guid hostId, uint baudRate)
        {
            LCSensorHostInfo hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            uint oldRate = hostInfo.BaudRate;
            hostInfo.BaudRate = baudRate;
            _hostRepository.UpsertHostInfo(hostInfo);
            bool noEcho = false;
            try
            {
                using (LC2Proxy proxy = new LC2Proxy(hostInfo.DeviceTypeAsEnum(), hostInfo.Connection, oldRate, null))
                {
                    proxy.SetBaudRate(hostInfo.BaudRate);
                }
            }
            catch
            {
                noEcho = true;
            }
            if (noEcho)
            {
                // need to wake up the logger after change in baud
                using (LC2Proxy proxy = new LC2Proxy(hostInfo.DeviceTypeAsEnum(), hostInfo.Connection, hostInfo.BaudRate, null))
                {
                    proxy.GetTransport().LC2IsAsleep();
                    proxy.GetTransport().VerifyAwake(-1);
                }
            }
            return Ok();
        }
        
        /// <summary>
        /// The file path comes from the request body. The whole import, including creating records
        /// and storing readings, is done by LogviewImporter with this controller's repositories.
        /// </summary>
        [Route("logviewimport/{projectId:Guid}")]
        public string PutLogviewImport(Guid projectId, [FromBody] string logviewImportFilePath,
                                       uint baudRate, string connection = "")
        {
            return new LogviewImporter().ImportFromFile(logviewImportFilePath, projectId, connection, baudRate, 
                                                        _downloadRepository, _hostRepository, 
                                                        _geoNetSensorInfoRepository, _seriesAssignmentRepository, 
                                                        _readingRepository);
        }

        /// <summary>
        /// Sends raw text through the host's listener. A null body is treated as empty, and a
        /// carriage return is appended when the text has none; the text is then uppercased, so "st"
        /// is sent as "ST\r".
        /// </summary>
        [Route("sendcmd/{hostId:Guid}")]
        public void PutSendCmd(Guid hostId, [FromBody] string message)
        {
            message = message ?? "";
            
            LCSensorHostInfo hostInfo = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
            LC2Listener listener = LC2Listener.GetListener(hostInfo, hostInfo.BaudRate);
            if (!message.Contains("\r"))
                message += "\r";
            listener.Send(message.ToUpper());
        }

        /// <summary>
        /// Shuts down the listener that GetListener returns for this host and baud rate.
        /// </summary>
        [Route("closereceive/{hostId:Guid}")]
        public void PutCloseReceive(Guid hostId)
        {
            LCSensorHostInfo hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            LC2Listener listener = LC2Listener.GetListener(hostInfo, hostInfo.BaudRate);
            listener.Shutdown();
        }

        /// <summary>
        /// Returns the text that the host's listener reports as new.
        /// </summary>
        [Route("receiveddata/{hostId:Guid}")]
        public string GetReceivedData(Guid hostId)
        {
            LCSensorHostInfo hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            LC2Listener listener = LC2Listener.GetListener(hostInfo, hostInfo.BaudRate);
            return listener.ReturnNewData();
        }

        /// <summary>
        /// Reads the date format, time format and whether the device has an ID before switching
        /// monitor mode on. These are stored in static LC2Listener fields that every host shares,
        /// so the most recent enable decides how GetMonitorArrays parses lines.
        /// </summary>
        [Route("monitorenable/{hostId:Guid}")]
        public void PutMonitorModeEnable(Guid hostId)
        {
            LCSensorHostInfo host = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
            DateFormat.Type dateFormat;
            TimeFormat.Type timeFormat;
            bool LC2HasId;
            using (LC2Proxy proxy = new LC2Proxy(host.DeviceTypeAsEnum(), host.Connection, host.BaudRate, host.Lc2Id))
            {
                dateFormat = proxy.GetDateFormat();
                timeFormat = proxy.GetTimeFormat();
                LC2HasId = !string.IsNullOrEmpty(proxy.GetId());
                proxy.MonitorModeEnable();
            }
            
            LC2Listener.DateFormat = dateFormat;
            LC2Listener.TimeFormat = timeFormat;
            LC2Listener.LC2HasId = LC2HasId;
        }

        [Route("monitorarrays/{hostId:Guid}")]
        public List<DataSeries> GetMonitorArrays(Guid hostId)
        {
            LCSensorHostInfo host = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            LC2BackConverter backConverter = new LC2BackConverter(
                _geoNetSensorInfoRepository.GetSensorInfoForNode(host.HostId).ToList(), 
                host);
            LCTestReader testReader = new LCTestReader(host, _geoNetSensorInfoRepository, _seriesAssignmentRepository);

            //construct data list
            LC2Listener listener = LC2Listener.GetListener(host, host.BaudRate);
            // Each line is trimmed and stripped of leading '*' characters. It is kept only if it
            // contains a '2', three more digits and a comma anywhere in it; for example "*2123,5"
            // becomes "2123,5" and is kept.
            List<string> dataLines = listener.ReturnNewLines();
            List<string> lines = new List<string>();
            foreach (string line in dataLines)
            {
                string properLine = line.Trim();
                properLine = properLine.TrimStart('*');
                if(Regex.Match(properLine, @"2\d\d\d,").Success)
                    lines.Add(properLine);
            }

            List<ISensorHostReading> readings = new List<ISensorHostReading>();
            foreach (var line in lines)
            {
                // Each line is parsed with the static formats and ID flag from
                // PutMonitorModeEnable and the sensor count for the host's device type, then
                // back-converted with this host's sensor records before the test readings are
                // built.
                LCDataReading raw = new LC2ArrayData(line, 
                                                     LC2Listener.DateFormat, LC2Listener.TimeFormat, 
                                                     LC2Listener.LC2HasId,
                                                     LC2Proxy.NumSensors(host.DeviceTypeAsEnum()), null).GetLCDataReading(hostId);
                readings.Add(backConverter.BackConvert(raw));
            }

            return ConvertTestReadings(readings, testReader);
        }

        /// <summary>
        /// The listener is shut down before a new proxy opens to switch monitor mode off.
        /// </summary>
        [Route("monitordisable/{hostId:Guid}")]
        public void PutMonitorModeDisable(Guid hostId)
        {
            LC2Listener.ShutdownListener();
            LCSensorHostInfo host = (LCSensorHostInfo) _hostRepository.GetHostInfo(hostId);
            using (LC2Proxy proxy = new LC2Proxy(host.DeviceTypeAsEnum(), host.Connection, host.BaudRate, host.Lc2Id))
            {
                proxy.MonitorModeDisable();
            }
        }

        /// <summary>
        /// Returns 0 when the host has no download info, for example right after PutResetMemory.
        /// </summary>
        [Route("lastreadarray/{hostId:Guid}")]
        public uint GetLastReadArray(Guid hostId)
        {
            Download download = _downloadRepository.GetDownloadInfo(hostId);
            if (download != null)
                return download.LastReadArray;
            return 0;
        }

        /// <summary>
        /// Creates download info when none exists and records the change with the current UTC time
        /// and a fixed message.
        /// </summary>
        [Route("lastreadarray/{hostId:Guid}")]
        public void PutLastReadArray(Guid hostId, uint lastReadArray)
        {
            Download download = _downloadRepository.GetDownloadInfo(hostId);
            if (download == null)
                download = new Download(hostId);
            download.LastReadArray = lastReadArray;
            download.LastUpdated = DateTime.UtcNow;
            download.Message = "LastReadArray updated by user";
            _downloadRepository.UpsertDownloadInfo(download);
        }

    }
}
