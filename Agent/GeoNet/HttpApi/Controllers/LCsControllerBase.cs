/*
 * An abstract Web API base whose derived controllers pass in repositories, a logger and a service
 * bus, and then use its helpers to manage LC sensor hosts. The helpers create or update a host
 * (adding default sensors to a new one), set per-sensor sensor or thermistor types, delete a host
 * through the global semaphore service, and report polling and export status. They also list
 * export choices as ServerType entries, and turn stored readings into data series that
 * FillInMissingValues aligns so every series has a point at every timestamp.
 */
using Agent.Common;
using Agent.Core.Alerts;
using Agent.Core.Application;
using Agent.Core.Logging;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.General;
using Agent.GeoNet.HttpApi.DTO;
using Agent.GeoNet.LC2;
using Agent.GeoNet.LC4;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using System;
using System.Collections.Generic;
using Agent.Core.Services;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;

namespace Agent.GeoNet.HttpApi.Controllers
{
    public abstract class LCsControllerBase : ApiController
    {
        protected readonly IApplicationServiceBus _serviceBus;
        protected readonly IGeoNetSensorNetworkInfoRepository _networkRepository;
        protected readonly ISensorHostReadingRepository _readingRepository;
        protected readonly IDownloadRepository _downloadRepository;
        protected readonly ISensorHostInfoRepository _hostRepository;
        protected readonly IGeonetSensorInfoRepository _geoNetSensorInfoRepository;
        protected readonly IGeoNetSeriesAssignmentInfoRepository _seriesAssignmentRepository;
        protected readonly ISensorHostAlertInfoRepository _alertRepository;
        protected readonly ILogWriter _logWriter;

        /// <summary>
        /// With this constructor every readonly field stays null, so the helpers below can only be
        /// used after construction through the full constructor.
        /// </summary>
        protected LCsControllerBase()
        {
        }

        protected LCsControllerBase(IApplicationServiceBus serviceBus, IGeoNetSensorNetworkInfoRepository networkRepository,
                                ISensorHostReadingRepository geoNetReadingRepository,
                                IDownloadRepository downloadRepository, ISensorHostInfoRepository hostRepository, 
                                IGeonetSensorInfoRepository geoNetSensorInfoRepository, IGeoNetSeriesAssignmentInfoRepository seriesAssignmentRepository,
                                ISensorHostAlertInfoRepository alertRepository,
                                ILogWriter logWriter)
        {
            _serviceBus = serviceBus;
            _networkRepository = networkRepository;
            _readingRepository = geoNetReadingRepository;
            _downloadRepository = downloadRepository;
            _hostRepository = hostRepository;
            _geoNetSensorInfoRepository = geoNetSensorInfoRepository;
            _seriesAssignmentRepository = seriesAssignmentRepository;
            _alertRepository = alertRepository;
            _logWriter = logWriter;
        }

        /// <summary>
        /// An empty HostId marks a create: the host gets a new id, a UTC creation date and, if none
        /// was given, a generated Lc2Id. Otherwise the stored host is loaded and becomes the base
        /// that the DTO is merged onto. The result is upserted and its HostId returned.
        /// </summary>
        protected Guid PutLC(LCSensorHostDto lcDto, IDeviceTypeInfo deviceTypeInfo)
        {
            bool newHost= false;
            LCSensorHostInfo existHost = null;
            if (lcDto.HostId == Guid.Empty)
            {
                newHost = true;
                lcDto.HostId = Guid.NewGuid();
                lcDto.CreationDate = DateTime.UtcNow;

                if (string.IsNullOrWhiteSpace(lcDto.Lc2Id)) lcDto.Lc2Id = LCSensorHostInfo.GetNewID(); //need to create new ID

            }
            else
            {
                // The stored host must be an LCSensorHostInfo, or this cast throws
                // InvalidCastException.
                existHost = (LCSensorHostInfo)_hostRepository.GetHostInfo(lcDto.HostId);
                // Changing the device type is rejected before anything is written.
                if (existHost.DeviceType != lcDto.DeviceType) throw new ApplicationException("PutLC: device type should never be changed");
                    }

            ISensorHostInfo newInfo = lcDto.ToLcSensorHostInfo(existHost);

            _hostRepository.UpsertHostInfo(newInfo);

            // Default sensors are added only when the host was just created, after its upsert;
            // updates leave existing sensors alone.
            if (newHost)
            {
            //Create the default sensors for the new host
                SensorCreator.CreateDefaultSensors(newInfo, _geoNetSensorInfoRepository, _seriesAssignmentRepository);
            }

            return newInfo.HostId;
        }
        /// <summary>
        /// Each item is loaded, changed and upserted on its own. IsSensor chooses whether
        /// SensorName or ThermType is written, and the other field keeps its stored value. An empty
        /// list changes nothing.
        /// </summary>
        protected void PutLCSensorTypes(List<LCSensorType> sensorThermTypes)
        {
            foreach (var item in sensorThermTypes)
            {
                var info = _geoNetSensorInfoRepository.GetSensorInfo(item.SensorId);
                if (item.IsSensor) info.LCSensorType =  item.SensorName;
                else info.LCThermistorType = item.ThermType;

                _geoNetSensorInfoRepository.UpsertSensorInfo(info);
            }
        }

        protected void DeleteLC(Guid lcId)
        {
            var globalSemaphore = _serviceBus.GetService<GlobalSemaphoreService>();
            // DeleteHost gets every repository that holds data for the host. Its Delete runs
            // through the GlobalSemaphoreService's SynchronizeThread rather than being called
            // directly.
            DeleteHost deletehost = new DeleteHost(_downloadRepository, _hostRepository, _geoNetSensorInfoRepository, _seriesAssignmentRepository, _alertRepository, lcId);
            globalSemaphore.SynchronizeThread(deletehost.Delete);
        }

        protected PollHostStatusDto GetPollStatus(Guid hostId)
        {
            // A live reader from the polling service takes precedence over the stored download
            // history.
            var rdr = _serviceBus.GetService<LCPollingService>().FindReader(hostId);
            if (rdr != null) return new PollHostStatusDto(rdr); //still polling

            //not polling so look in history table

            var download = _downloadRepository.GetDownloadInfo(hostId);
            // With no download record, a fresh Download for the host is used, so a status DTO is
            // returned in every case.
            if (download == null) download = new Download(hostId);
            return new PollHostStatusDto(download);
        }
        
        protected List<ServerType> GetLCExportFileTypes()
        {
            string vdvName = LCExportService.FileFormat.VDV.ToString();
            // Each FileFormat name becomes a ServerType whose first two values are that name, with
            // "V" added only for VDV, e.g. VDV gives ("VDV","VDV","V").
            return new List<ServerType>(Enum.GetNames(typeof(LCExportService.FileFormat)).Select(f => new ServerType(f, f, f == vdvName ? "V" : "")));
        }

        /// <summary>
        /// Maps four date formats to short tags. Any other format gets an empty string, which is
        /// also the value the other lists give to unmarked entries.
        /// </summary>
        string DateMeta(LCExportService.DateFormat dateType)
        {
            switch (dateType)
            {
                case LCExportService.DateFormat.YEAR_MON_DAY:
                    return "V";

                case LCExportService.DateFormat.SERIAL:
                    return "S";

                case LCExportService.DateFormat.SERIAL_X:
                    return "SX";

                case LCExportService.DateFormat.ISO:
                    return "ISO";
            }

            return "";
        }
        protected List<ServerType> GetLCExportDateFormats()
        {
            return new List<ServerType>(LCExportService.DateFormatList.Select(d => new ServerType(d.Item1.ToString(), d.Item2, DateMeta(d.Item1))));
        }

        protected List<ServerType> GetLCExportTimeFormats()
        {
            // Only the HHCommaMM time format is tagged "V".
            return new List<ServerType>(LCExportService.TimeFormatList.Select(d => new ServerType(d.Item1.ToString(), d.Item2, d.Item1==LCExportService.TimeFormat.HHCommaMM?"V":"")));
        }

        protected List<ServerType> GetLCExportSeparators()
        {
            // Only the comma separator is tagged "V".
            return new List<ServerType>(LCExportService.SeparatorList.Select(d => new ServerType(d.Item1, d.Item2, d.Item1 == "," ? "V" : "")));
        }

        protected  void PutExportNow(Guid hostId)
        {
            // The host is queued with AddHostToExport before FireNow is called.
            var svc = _serviceBus.GetService<LCExportService>();
            svc.AddHostToExport(hostId);
            svc.FireNow();
        }

        protected bool GetExportStatus(Guid hostId)
        {
            var svc = _serviceBus.GetService<LCExportService>();
            return svc.FindExportHost(hostId);
        }

        /// <summary>
        /// A null result from the reader becomes an ApplicationException, so FillInMissingValues is
        /// only reached with a list.
        /// </summary>
        protected List<DataSeries> ConvertTestReadings(List<ISensorHostReading> readings, LCTestReader testReader)
        {
            var dataSeries = testReader.GetDataSeries(readings);

            if(dataSeries == null) 
                throw new ApplicationException("Unable to translate reading into data series");

            FillInMissingValues(dataSeries);

            return dataSeries;
        }
        protected List<DataSeries> ConvertReadingsToDataSeries(Guid hostId, List<ISensorHostReading> readings)
        {
            // A reader is built from the stored host, which must be an LCSensorHostInfo, plus the
            // sensor and series-assignment repositories.
            var dataSeries = new LCTestReader((LCSensorHostInfo) _hostRepository.GetHostInfo(hostId),
                _geoNetSensorInfoRepository, _seriesAssignmentRepository)
                .GetDataSeries(readings);
            FillInMissingValues(dataSeries);

            return dataSeries;
        }


        /// <summary>
        /// Expects a non-empty list, because Max over an empty sequence throws
        /// InvalidOperationException. The merge also assumes each History is in ascending time
        /// order. Example: A has times 1,2,3 and B has 1,3. At index 1 the minimum is 2, and B's
        /// point there is 3, so a null point at time 2 goes into B at index 1. At index 2 both
        /// series show time 3 and nothing changes.
        /// </summary>
        public void FillInMissingValues(List<DataSeries> dataSeries)
        {
            //one way to do this: first find the max number of datapoints in each series. Iterate through each of those points, looking for the earliest timestamp among them that matches the one we're looking for. 
            //If any of the series don't get that timestamp, insert a new datapoint of a null value. 

            var maxDataPoints = dataSeries.Max(ds => ds.History.Count);
            // maxDataPoints is recomputed after each index, because inserts can push a series
            // past the earlier count and those trailing points still need alignment.
            for (int iPoint = 0; iPoint < maxDataPoints; iPoint++)
            {
                // Series that have run out of points are left out, and dt is the earliest
                // timestamp at this index among the rest.
                var dt = dataSeries.Where(ds => ds.History.Count > iPoint).Min(ds => ds.History[iPoint].TimeStamp);
                foreach (DataSeries ds in dataSeries)
                {
                    // A series that is too short, or whose point here is later than dt, gets a
                    // null placeholder at dt. Its later points move up one index and are checked
                    // on the next pass.
                    if (ds.History.Count <= iPoint || ds.History[iPoint].TimeStamp > dt)
                        ds.History.Insert(iPoint, new DataPoint { Data = null, ReadingId = 0, ArrayNumber = 0, TimeStamp = dt });
                }
                maxDataPoints = dataSeries.Max(ds => ds.History.Count);
            }
        }
    }

    /// <summary>
    /// An immutable code and display pair.
    /// </summary>
    public class LCThermistorType
    {
        public readonly string Code;
        public readonly string Display;

        public LCThermistorType(string code, string display)
        {
            Code = code;
            Display = display;
        }
    }

    public class LCCurrentDataDto
    {
        public enum IDStatus { match, bad};

        /// <summary>
        /// existingHostId starts as Guid.Empty.
        /// </summary>
        public LCCurrentDataDto()
        {
            existingHostId = Guid.Empty;
        }

        public DateTime lcRtc { get; set; }

        public String Id { get; set; }

        public String idStatus { get; set; }

        public Guid existingHostId { get; set; }

        public String hostName { get; set; }
        public Boolean logging { get; set; }
        public uint[] firmwareVersion { get; set; }
    }
    /// <summary>
    /// PutLCSensorTypes reads SensorId to find the sensor, then uses IsSensor to apply either
    /// SensorName or ThermType.
    /// </summary>
    public class LCSensorType
    {
        public bool IsSensor;
        public Guid SensorId;
        public string SensorName;
        public int ThermType;     
    }

    /// <summary>
    /// The exception carries no message or extra data.
    /// </summary>
    class NetworkServiceNotCreatedForGeoNetNetworkException : Exception
    {
        public NetworkServiceNotCreatedForGeoNetNetworkException()
        {
        }
    }
}
