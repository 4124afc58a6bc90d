/*
 * Web API controller for LC4 data loggers, mounted under api/geonet/lc4s. Most device endpoints
 * load the host's LCSensorHostInfo, open a GarveVioLC4Proxy on its stored connection inside a
 * using block, run one or a few device calls, and dispose the proxy before returning. The last
 * proxy argument is Guid.Empty for some calls and the host id for others. Reading, polling, export
 * and deletion endpoints delegate to LCsControllerBase or the repositories. Some endpoints also
 * update the stored host or download record, so device state and database state change together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Agent.Core;
using Agent.Core.Alerts;
using Agent.Core.Exceptions;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using Agent.Core.Services;
using Agent.GeoNet.General;
using Agent.GeoNet.HttpApi.DTO;
using Agent.GeoNet.LC4;
using GarveVio.Api;
using GarveVio.LC4.Proxy;
using GarveVio.Proxy;

namespace Agent.GeoNet.HttpApi.Controllers
{
    /// <summary>
    /// Plain settings carrier for a logger's host, database, device type, name and serial
    /// connection; it has no behaviour of its own.
    /// </summary>
    public class NewLoggerData
    {
        public Guid? HostId { get; set; }
        public string DatabaseName { get; set; }
        public string LC2Id { get; set; }
        public string DeviceType { get; set; }
        public string Name { get; set; }
        public string Connection { get; set; }
        public uint BaudRate { get; set; }
        public bool[] R1R0 { get; set; }
    }

    [RoutePrefix("api/geonet/lc4s")]
    public class LC4sController : LCsControllerBase
    {
        /// <summary>
        /// Register address where PutPointersToEnd writes its three 16-bit pointer words in one
        /// call.
        /// </summary>
        private const ushort OutputPointersAddress = 32059;

        public LC4sController(IApplicationServiceBus serviceBus, IGeoNetSensorNetworkInfoRepository networkRepository, ISensorHostReadingRepository geoNetReadingRepository, IDownloadRepository downloadRepository, ISensorHostInfoRepository hostRepository, IGeonetSensorInfoRepository geoNetSensorInfoRepository, IGeoNetSeriesAssignmentInfoRepository seriesAssignmentRepository, ISensorHostAlertInfoRepository alertRepository, ILogWriter logWriter)
            : base(serviceBus, networkRepository, geoNetReadingRepository, downloadRepository, hostRepository, geoNetSensorInfoRepository, seriesAssignmentRepository, alertRepository, logWriter)
        {
        }

        /// <summary>
        /// Builds a default, unsaved LC4 host DTO for the project; nothing is stored here.
        /// </summary>
        [Route("project/{projectId:Guid}/getdefaultlc4")]
        public LCSensorHostDto GetDefaultLC4(Guid projectId)
        {
            return new LCSensorHostDto(projectId, HostType.LogCan4);
        }

        [Route("")]
        public Guid PutLC4(LCSensorHostDto lcDto)
        {
            // The DTO's device type string is mapped to a device type and then looked up in the
            // LC4 type table; the dictionary indexer throws if that type has no LC4 entry, so no
            // save is attempted.
            var deviceType = GeoNetSensorHostInfo.HostDeviceType(lcDto.DeviceType);
            var typeInfo = LC4DeviceTypeInfo.LC4DeviceTypeToTypeInfo[deviceType];
            return PutLC(lcDto, typeInfo);
        }

        /// <summary>
        /// All four reads share one open proxy session: identity check, device clock, logging flag
        /// and firmware version.
        /// </summary>
        [Route("lc4currentdata/{hostId:Guid}")]
        public LCCurrentDataDto GetLC4CurrentData(Guid hostId)
        {
            var hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            using (var proxy = new GarveVioLC4Proxy(hostInfo, hostInfo.Connection, false, Guid.Empty))
            {
                var returnData = CheckId(proxy, hostId);
                returnData.lcRtc = proxy.GetCurrentTime();
                returnData.logging = proxy.GetLogging();
                returnData.firmwareVersion = proxy.GetFirmwareVersion();

                return returnData;
            }
        }

        /// <summary>
        /// A device id equal to hostId is a match. A blank id also counts as a match, but only
        /// while the database has no download record for hostId. Any other case is reported as bad,
        /// together with the id read from the device. Example: the device is blank but hostId has a
        /// download record, so the result is bad, existingHostId is Guid.Empty, and the host lookup
        /// for Guid.Empty sets hostName only if it returns a host.
        /// </summary>
        private LCCurrentDataDto CheckId(GarveVioLC4Proxy lc4Proxy, Guid hostId)
        {
            var returnData = new LCCurrentDataDto();
            var readId = lc4Proxy.GetId();
            var hasReading = _downloadRepository.GetDownloadInfo(hostId) != null;

            if (readId == hostId)
            {
                returnData.idStatus = LCCurrentDataDto.IDStatus.match.ToString();
            }
            else if (readId == Guid.Empty && !hasReading)
            {
                returnData.idStatus = LCCurrentDataDto.IDStatus.match.ToString();
            }
            else
            {
                returnData.idStatus = LCCurrentDataDto.IDStatus.bad.ToString();
                returnData.existingHostId = readId;

                // The id read from the device may belong to another stored host; its name is added
                // so the caller can see which one.
                var readIdHostInfo = _hostRepository.GetHostInfo(readId);
                if (readIdHostInfo != null)
                {
                    returnData.hostName = readIdHostInfo.Name;
                }
            }

            return returnData;
        }


        /// <summary>
        /// The clock is set only while logging is off. Otherwise the call throws before any write,
        /// and the USERREMINDER prefix stays on the message text. The time written is the server's
        /// current UTC time.
        /// </summary>
        [Route("settime/{hostId:Guid}")]
        public IHttpActionResult PutSetTime(Guid hostId)
        {
            var hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            using (ILCProxy proxy = new GarveVioLC4Proxy(hostInfo, hostInfo.Connection, false, Guid.Empty))
            {
                if (proxy.GetLogging())
                {
                    throw new ApplicationException("USERREMINDER Time cannot be set while LC4 is logging.  Stop logging and then set the time.");
                }
                proxy.SetCurrentTime(DateTime.UtcNow);
                return Ok();
            }
        }

        /// <summary>
        /// The logging flag comes from the route segment and is passed straight to the device.
        /// </summary>
        [Route("setlogging/{hostId:Guid}/{logging}")]
        public IHttpActionResult PutSetLogging(Guid hostId, bool logging )
        {
            var hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            using (ILCProxy proxy = new GarveVioLC4Proxy(hostInfo, hostInfo.Connection, false, hostId))
            {
                proxy.SetLogging(logging);
                return Ok();
            }
        }

        /// <summary>
        /// Removal is done by the base class.
        /// </summary>
        [Route("{lc4id:Guid}")]
        public IHttpActionResult DeleteLC4(Guid lc4id)
        {
            DeleteLC(lc4id);
            return Ok();
        }

        /// <summary>
        /// Returns every value in the LC4 device type table.
        /// </summary>
        [Route("lc4types")]
        public IEnumerable<IDeviceTypeInfo> GetLC4Types()
        {
            return LC4DeviceTypeInfo.LC4DeviceTypeToTypeInfo.Select(m => m.Value);
        }

        /// <summary>
        /// Projects the sensor mapping table into key and description pairs.
        /// </summary>
        [Route("lc4sensortypes")]
        public List<ServerType> GetLC4SensorTypes()
        {
            return new List<ServerType>(SensorMappings.SensorTypes.Select(m => new ServerType(m.Key, m.Value.Description)));
        }

        /// <summary>
        /// Projects the LC4 thermistor table into key and value DTOs.
        /// </summary>
        [Route("lc4thermistortypes")]
        public List<LCThermistorType> GetLC4ThermistorTypes()
        {
            return new List<LCThermistorType>(SensorMappings.LC4ThermistorTypes.Select(m => new LCThermistorType(m.Key, m.Value)));
        }

        /// <summary>
        /// This method and the next three are route wrappers for the shared export option lists in
        /// the base class.
        /// </summary>
        [Route("lcexportfiletypes")]
        public List<ServerType> GetLC4ExportFileTypes()
        {
            return GetLCExportFileTypes();
        }

        [Route("lcexportdateformats")]
        public List<ServerType> GetLC4ExportDateFormats()
        {
            return GetLCExportDateFormats();
        }

        [Route("lcexporttimeformats")]
        public List<ServerType> GetLC4ExportTimeFormats()
        {
            return GetLCExportTimeFormats();
        }

        [Route("lcexportseparators")]
        public List<ServerType> GetLC4ExportSeparators()
        {
            return GetLCExportSeparators();
        }

        /// <summary>
        /// Server UTC clock, which a client can compare with the device clock returned by
        /// GetLC4CurrentData.
        /// </summary>
        [Route("currenttime")]
        public DateTime GetCurrentTime()
        {
            return DateTime.UtcNow;
        }

        [Route("pollstatus/{hostId:Guid}")]
        public PollHostStatusDto GetLC4PollStatus(Guid hostId)
        {
            return GetPollStatus(hostId);
        }

        /// <summary>
        /// The host is queued before FireNow, so the triggered poll run can find it in the queue.
        /// </summary>
        [Route("pollnow/{hostId:Guid}")]
        public void PutPollNow(Guid hostId)
        {
            var pollingService = _serviceBus.GetService<LCPollingService>();
            pollingService.AddHostToPoll(hostId);
            pollingService.FireNow();
        }


        /// <summary>
        /// Only removes the host from the polling queue; the device is not contacted.
        /// </summary>
        [Route("cancelpoll/{hostId:Guid}")]
        public void PutCancelPoll(Guid hostId)
        {
            var pollingService = _serviceBus.GetService<LCPollingService>();
            pollingService.RemoveHostToPoll(hostId);
        }

        /// <summary>
        /// Takes one live reading through LCTestReader while the proxy is open. The proxy is
        /// disposed before the reading is converted, using the same reader.
        /// </summary>
        [Route("testreading/{hostId:Guid}")]
        public List<global::GarveVio.Api.MultiChannelReadings.DataSeries> GetTestReading(Guid hostId)
        {
            var host = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            var reader = new LCTestReader(host, _geoNetSensorInfoRepository, _seriesAssignmentRepository);

            List<ISensorHostReading> readings;
            using (ILCProxy proxy = new GarveVioLC4Proxy(host, host.Connection,
                       false, host.HostId))
            {
                readings = new List<ISensorHostReading> {reader.GetReading(proxy)};
            }

            return ConvertTestReadings(readings, reader);
        }

        /// <summary>
        /// Takes the first five readings in the order the repository returns them, then reverses
        /// that order before conversion; fewer than five readings simply gives a shorter list.
        /// </summary>
        [Route("lastreadings/{hostId:Guid}")]
        public List<global::GarveVio.Api.MultiChannelReadings.DataSeries> GetLastReadings(Guid hostId )
        {

            var readings = new List<LCDataReading>();
            readings.AddRange(_readingRepository.GetReadings<LC4DataReading>(hostId).Take(5).ToList());

            readings.Reverse();

            // Copied into a list of the reading interface type that the conversion method accepts.
            var listReadings = new List<ISensorHostReading>(readings);

            return ConvertReadingsToDataSeries(hostId, listReadings);
        }


        [Route("daterangereadings/{hostId:Guid}/{startDate:DateTime}")]
        public List<global::GarveVio.Api.MultiChannelReadings.DataSeries> GetDateRangeReadings(Guid hostId, DateTime startDate)
        {
            // make sure we're UTC in db query
            startDate = startDate.ToUniversalTime();

            // The upper bound DateTime.MaxValue makes the range open-ended, so every reading from
            // startDate onward is included.
            var listReadings = new List<ISensorHostReading>(_readingRepository.GetReadingsList<LC4DataReading>(hostId, startDate, DateTime.MaxValue, false));
            return ConvertReadingsToDataSeries(hostId, listReadings);
        }

        [Route("exportnow/{hostId:Guid}")]
        public void PutLC4ExportNow(Guid hostId)
        {
            PutExportNow(hostId);
        }

        [Route("exportstatus/{hostId:Guid}")]
        public bool GetLC4ExportStatus(Guid hostId)
        {
            return GetExportStatus(hostId);
        }

        [Route("upload/{hostId:Guid}")]
        public IHttpActionResult PutUpload(Guid hostId)
        {
            var hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            // A host that has never been uploaded is opened with Guid.Empty; every later upload
            // passes its own id.
            var expectedHostId = hostInfo.NeverUploaded ? Guid.Empty : hostId;

            var sensorInfos = _geoNetSensorInfoRepository.GetSensorInfoForNode(hostId);

            using (var proxy = new GarveVioLC4Proxy(hostInfo, hostInfo.Connection, false, expectedHostId))
            {
                var uploader = new LC4Uploader(_logWriter, hostInfo, proxy, sensorInfos);
                uploader.Upload();

                // The flags are cleared and saved only after Upload returns. If Upload throws,
                // PendingChanges and NeverUploaded keep their old values and no upsert happens.
                hostInfo.PendingChanges = false;
                hostInfo.NeverUploaded = false;

                _hostRepository.UpsertHostInfo(hostInfo);
            }

            return Ok();
        }



        /// <summary>
        /// Switches the device into terminal mode; no stored data changes.
        /// </summary>
        [Route("terminalmode/{hostId:Guid}")]
        public IHttpActionResult PutTerminalMode(Guid hostId)
        {
            var hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            using (var proxy = new GarveVioLC4Proxy(hostInfo, hostInfo.Connection, false, Guid.Empty))
            {
                proxy.TerminalMode();
            }
            return Ok();
        }

        [Route("resetmemory/{hostId:Guid}")]
        public IHttpActionResult PutResetMemory(Guid hostId)
        {
            var hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            using (ILCProxy proxy = new GarveVioLC4Proxy(hostInfo, hostInfo.Connection, false, hostId))
            {
                // The device pointers are reset before the stored download record is deleted. If
                // the reset throws, the record is kept. Once deleted, a blank device id counts as
                // a match again in CheckId.
                proxy.ResetMemPointers();
                _downloadRepository.DeleteDownloadInfo(hostId);
            }
            return Ok();
        }

        /// <summary>
        /// Resets the device itself; stored host and download records are left as they are.
        /// </summary>
        [Route("resetlc/{hostId:Guid}")]
        public IHttpActionResult PutResetLC4(Guid hostId)
        {
            var hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            using (ILCProxy proxy = new GarveVioLC4Proxy(hostInfo, hostInfo.Connection, false, hostId))
            {
                proxy.ResetLC();
            }
            return Ok();
        }

        /// <summary>
        /// Returns the proxy's debug text as the response body.
        /// </summary>
        [Route("logdebug/{hostId:Guid}")]
        public string PutDebug(Guid hostId)
        {
            var hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            using (ILCProxy proxy = new GarveVioLC4Proxy(hostInfo, hostInfo.Connection, false, Guid.Empty))
            {
                return proxy.LogDebugInfo();
            }
        }

        /// <summary>
        /// Writes an empty id to the device. After this, CheckId reports a match only if hostId has
        /// no download record.
        /// </summary>
        [Route("clearid/{hostId:Guid}")]
        public IHttpActionResult PutClearId(Guid hostId)
        {
            var hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            using (var proxy = new GarveVioLC4Proxy(hostInfo, hostInfo.Connection, false, Guid.Empty))
            {
                proxy.SetID(Guid.Empty);
            }
            return Ok();
        }

        /// <summary>
        /// Writes hostId to the device, so a later CheckId for this host reports a match.
        /// </summary>
        [Route("setid/{hostId:Guid}")]
        public IHttpActionResult PutSetId(Guid hostId)
        {
            var hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            using (var proxy = new GarveVioLC4Proxy(hostInfo, hostInfo.Connection, false, Guid.Empty))
            {
                proxy.SetID(hostId);
            }
            return Ok();
        }

        [Route("pointerstoend/{hostId:Guid}")]
        public IHttpActionResult PutPointersToEnd(Guid hostId)
        {
            var hostInfo = (LCSensorHostInfo)_hostRepository.GetHostInfo(hostId);
            using (var proxy = new GarveVioLC4Proxy(hostInfo, hostInfo.Connection, false, hostId))
            {
                // The logger type read from the device selects its array layout; the indexer
                // throws for a type missing from ArrayInfoByType, and nothing is written in that
                // case.
                var currentType = proxy.GetLoggerType();

                var arrayInfo = GarveVioLC4Proxy.ArrayInfoByType[currentType];

                ushort maxArrays = (ushort)arrayInfo.MaxArrays;

                // Three 16-bit words: the middle word gets the output pointer and both outer words
                // get the read pointer, one below it. Example: MaxArrays 1000 gives 990, read
                // pointer 989, and the words written are [989, 990, 989].
                var output = new global::GarveVio.LC4.Proxy.StorageClasses.LC4_16BitArray(3);

                var outputPointersValue = (ushort)(maxArrays - 10);
                var readPointerValue = (ushort)(outputPointersValue - 1);

                output._array.Value[1] = outputPointersValue;
                output._array.Value[0] = output._array.Value[2] = readPointerValue;
                proxy.WriteConfigData("Resetting output pointers to end", output, OutputPointersAddress);

                // The stored download record must move to the same read pointer as the logger, or
                // the next download would start from the old position. A host with no download
                // record yet gets a new one.
                var download = _downloadRepository.GetDownloadInfo(hostId);
                if (download == null)
                    download = new Download(hostId);
                download.LastReadArray = readPointerValue;

                // LastUpdated records when the stored pointer was moved, in UTC.
                download.LastUpdated = DateTime.UtcNow;
                _downloadRepository.UpsertDownloadInfo(download);
            }
            return Ok();
        }

        /// <summary>
        /// Forwards the sensor and thermistor type list to the shared base handler.
        /// </summary>
        [Route("lcsensortypes")]
        public void PutLCSensorTypesLC4(List<LCSensorType> sensorThermTypes)
        {
            PutLCSensorTypes(sensorThermTypes);
        }
    }
}
