/*
 * Builds one node's listing row: the sensor host, descriptors for its signal, battery and
 * auxiliary battery series, a chart count, firmware details and, for each series, the latest
 * non-null reading with the faults raised on it. The constructor derives the three descriptors.
 * The caller then runs RetrieveChartCount, PopulateSingularDataPoints and SetLastReadingDateTime
 * as needed, and each reads from the repositories passed to it. PopulateSingularDataPoints builds
 * assignments and alerts for the three descriptors and hands the host's readings to
 * GetMostRecentDataSeriesWithFaults, which converts them, trims each series to one point and
 * evaluates the alerts. Only the SensorHostInfo setter raises PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Agent.Common.TypeExtensions;
using Agent.Core.Alerts;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.General;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Api.SeriesDescriptors;
using GarveVio.Proxy.StorageClasses;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class NodeListingRecordDto<TSensorHost> : INotifyPropertyChanged where TSensorHost : ISensorHostInfo
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private TSensorHost _sensorHostInfo;

        public TSensorHost SensorHostInfo
        {
            get { return _sensorHostInfo; }
            set { _sensorHostInfo = value; Notify();}
        }

        public GeoNetSensorInfo SignalDescriptor { get; set; }
        public GeoNetSensorInfo BatteryDescriptor { get; set; }
        public GeoNetSensorInfo AuxilliaryBatteryDescriptor { get; set; }
        public List<ChannelDescriptionHistoryAlertsDto> DataPoints { get; set; }
        public int ChartCount { get; set; }

        public DateTime LastReadingDateTime { get; set; }

        /// <summary>
        /// Only this class writes these two, from the first reading in PopulateSingularDataPoints,
        /// or it resets them when there are no readings.
        /// </summary>
        public ushort? FirmwareVersion { get; private set; }
        public string FirmwareVersionAlert { get; private set; }

        public DateTime LastDateTime { get; set; }

        public bool Live { get; set; }

        /// <summary>
        /// Builds the signal, battery and auxiliary battery descriptors from the host at once;
        /// DataPoints stays empty until PopulateSingularDataPoints runs.
        /// </summary>
        public NodeListingRecordDto(TSensorHost sensorHostInfo)
        {
            SensorHostInfo = sensorHostInfo;
            SignalDescriptor = NodeDefaultSignal.GetDefaultSignalSensorInfo(sensorHostInfo);
            BatteryDescriptor = NodeDefaultBattery.GetDefaultBatterySensorInfo(sensorHostInfo);
            AuxilliaryBatteryDescriptor = NodeDefaultBattery.GetDefaultAuxilleryBatterySensorInfo(sensorHostInfo);
            DataPoints = new List<ChannelDescriptionHistoryAlertsDto>();
            LastReadingDateTime = DateTime.MinValue;
            ChartCount = 0;
            FirmwareVersion = null;
            FirmwareVersionAlert = "";
            Live = true;
        }

        /// <summary>
        /// Counts the distinct non-zero Chart values among the host's assignments, so chart 0 is
        /// ignored. Example: Chart values 0, 2, 2 and 5 give a ChartCount of 2.
        /// </summary>
        public void RetrieveChartCount(IGeoNetSeriesAssignmentInfoRepository geoNetAssignmentInfoRepository)
        {
            var assignments = geoNetAssignmentInfoRepository.GetNodeSeriesAssignmentInfos(SensorHostInfo.HostId);
            ChartCount = assignments
                .Where(a => a.Chart != 0)
                .Select(an => an.Chart)
                .Distinct().Count();
        }

        /// <summary>
        /// Needs SensorHostInfo and the three descriptors set by the constructor. Each synthetic
        /// assignment has Id 0 and Chart 0 and runs from DateTime.MinValue to ten years after
        /// today's UTC date.
        /// </summary>
        public void PopulateSingularDataPoints(ISensorHostReadingRepository geoNetReadingRepository, IGeonetSensorInfoRepository geoNetSensorInfoRepository, IProjectRepository geoNetProjectRepository, uint? scanRateMinutes, DateTime lastCompletionTime)
        {
            var seriesAssignmentsList = new List<IGeoNetSeriesAssignmentInfo>();
            seriesAssignmentsList.Add(new GeoNetSeriesAssignmentInfo
            {
                EndDate = DateTime.UtcNow.Date.AddYears(10).Date,
                StartDate = DateTime.MinValue.Date,
                Id = 0,
                Chart = 0,
                CurrentlyAttached = true,
                NodeId = SensorHostInfo.HostId,
                SensorId = BatteryDescriptor.SensorInfoId,
                SensorKey = BatteryDescriptor.SeriesDescript.SensorKey
            });
            seriesAssignmentsList.Add(new GeoNetSeriesAssignmentInfo { Id = 0, Chart = 0, CurrentlyAttached = true, NodeId = SensorHostInfo.HostId, SensorId = SignalDescriptor.SensorInfoId, SensorKey = SignalDescriptor.SeriesDescript.SensorKey, EndDate = DateTime.UtcNow.Date.AddYears(10).Date, StartDate = DateTime.MinValue.Date });
            var auxiliaryBatteryAssignment = new GeoNetSeriesAssignmentInfo { Id = 0, Chart = 0, CurrentlyAttached = true, NodeId = SensorHostInfo.HostId, SensorId = AuxilliaryBatteryDescriptor.SensorInfoId, SensorKey = AuxilliaryBatteryDescriptor.SeriesDescript.SensorKey, EndDate = DateTime.UtcNow.Date.AddYears(10).Date, StartDate = DateTime.MinValue.Date };
            seriesAssignmentsList.Add(auxiliaryBatteryAssignment);

            // Battery comes first because GetMostRecentDataSeriesWithFaults takes the sensor
            // collection from the first entry.
            var sensorInfos =
                new List<IGeoNetSensorInfo> { BatteryDescriptor, SignalDescriptor, AuxilliaryBatteryDescriptor };
            var alerts = PredefinedAlerts.SetUpAlerts(sensorInfos);
            var rawReadings = geoNetReadingRepository.GetReadings<GeoNetFullDataReading>(SensorHostInfo.HostId);
            // Firmware data comes from the first element of the returned readings. With no
            // readings, LastDateTime resets to DateTime.MinValue and the firmware fields reset to
            // null and "". A null Model or SerialNumber is passed to the alert lookup as "".
            if (rawReadings.Any())
            {
                LastDateTime = rawReadings[0].Time;
                FirmwareVersion = rawReadings[0].Version;
                FirmwareVersionAlert = geoNetProjectRepository.GetFirmwareVersionAlert(FirmwareVersion, SensorHostInfo.Model ?? "", SensorHostInfo.SerialNumber ?? "");
            }
            else
            {
                LastDateTime = DateTime.MinValue;
                FirmwareVersion = null;
                FirmwareVersionAlert = "";
            }
            DataPoints = GetMostRecentDataSeriesWithFaults(geoNetSensorInfoRepository, rawReadings, SensorHostInfo, seriesAssignmentsList.ToArray(), sensorInfos, alerts.ToArray(), scanRateMinutes, lastCompletionTime).ToList();
        }

        /// <summary>
        /// Falls back to DateTime.MinValue when GetLastHostReading returns null, which matches the
        /// constructor's initial value.
        /// </summary>
        public void SetLastReadingDateTime(ISensorHostReadingRepository readingRepository)
        {
            var lastReading = ReadDataSeries.GetLastHostReading(readingRepository, SensorHostInfo);
            LastReadingDateTime = lastReading != null ? lastReading.Time : DateTime.MinValue;
        }

        /// <summary>
        /// Returns an empty array when there are no readings, since no series are converted. The
        /// converter comes from GeoNetApi.GetConverter for this host and the first sensor info's
        /// collection. A null CollectionId uses a new SensorCollection instead of a repository
        /// lookup.
        /// </summary>
        private IEnumerable<ChannelDescriptionHistoryAlertsDto> GetMostRecentDataSeriesWithFaults(IGeonetSensorInfoRepository geoNetSensorInfoRepository, GeoNetFullDataReading[] rawReadings, ISensorHostInfo sensorHost, IGeoNetSeriesAssignmentInfo[] seriesAssignments, List<IGeoNetSensorInfo> sensorInfos, ISensorHostAlertInfo[] alerts, uint? ScanRateMinutes, DateTime LastCompletionTime)
        {
            var first = sensorInfos.First();
            var sensorCollection = first.CollectionId == null
                ? new SensorCollection()
                : geoNetSensorInfoRepository.GetSensorCollectionById(first.CollectionId.Value);

            IEnumerable<DataSeries> dataSeries = Enumerable.Empty<DataSeries>();
            if (rawReadings.Any())
            {
                dataSeries = GeoNetApi.GetConverter(sensorHost, sensorCollection)
                    .ConvertDataArrays(rawReadings, seriesAssignments, sensorInfos.ToArray(), false);
            }

            // Keeps only the first history entry whose Data is non-null, copied into a new
            // DataPoint. If no entry has data, the history is left empty. Example: Data values
            // null, 3.2 and 4.1 leave a single point with 3.2.
            var enumerator = dataSeries.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var series = enumerator.Current;
                DataPoint minimalData = null;
                foreach (var reading in series.History)
                {
                    if (reading.Data != null)
                    {
                        minimalData = new DataPoint(reading);
                        break;
                    }
                }
                series.History.Clear();
                if (minimalData != null)
                {
                    series.History.Add(minimalData);
                }
            }

            // Every OldData alert's Value is overwritten with the result of
            // PredefinedAlerts.GetStaleMinutes before any fault check runs.
            var staleMinutes = PredefinedAlerts.GetStaleMinutes(ScanRateMinutes, LastCompletionTime);
            foreach (var alert in alerts)
            {
                if (alert.Type == AlertType.OldData)
                {
                    alert.Value = staleMinutes;
                }
            }

            var instances = new List<ChannelDescriptionHistoryAlertsDto>();
            enumerator = dataSeries.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var series = enumerator.Current;
                // An alert applies to a series when its SensorInfoId equals the id that
                // SensorInfoDto derives from the series' SensorKey.
                var alertsThatApply = alerts.Where(a => a.SensorInfoId == SensorInfoDto.GetSensorIdFromSensorKey(series.Descriptor.SensorKey)).
                    ToArray();
                var justDisplayFaults = new List<SensorHostFaultInfo>();
                // ToDictionary throws if two sensor infos share a SensorInfoId. The lookup below
                // throws KeyNotFoundException for an alert whose SensorInfoId is not among them.
                var sensorInfoToUnitsMap = sensorInfos.ToDictionary(s => s.SensorInfoId, s => s.OutputUnits);
                foreach (var alert in alertsThatApply)
                {
                    // CheckFaults gives each fault it yields this alert's SoundAlarm.
                    justDisplayFaults.AddRange(alert.CheckFaults(sensorInfoToUnitsMap[alert.SensorInfoId], series.History));
                }
                // Each series becomes one channel DTO. Its history points carry the
                // GetJavascriptTicks value of the timestamp as x and the data as y. Each fault is
                // copied into a FaultDto with its message, custom message, type name, coordinates
                // and SoundAlarm.
                var channelDto = new ChannelDescriptionHistoryAlertsDto
                {
                    Id = series.Id,
                    Description = new ChannelDisplayDescriptionDto(series.Descriptor),
                    History = series.History.Select(reading => new PointDto
                    {
                        x = reading.TimeStamp.GetJavascriptTicks(),
                        y = reading.Data
                    }).ToArray(),
                    Alerts = justDisplayFaults.Select(f => new FaultDto
                    {
                        AlertTrigger = f.IsAcknowledged,
                        Message = f.Message,
                        CustomMessage = f.CustomMessage,
                        AlertType = f.Type.ToString(),
                        X = f.x,
                        Y = f.y,
                        SoundAlarm = f.SoundAlarm
                    }).ToArray()
                };
                instances.Add(channelDto);
            }

            return instances.ToArray();
        }

        /// <summary>
        /// CallerMemberName fills in the calling member's name, so the SensorHostInfo setter
        /// reports "SensorHostInfo".
        /// </summary>
        private void Notify([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
