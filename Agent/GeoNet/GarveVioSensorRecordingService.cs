/*
 * Drains pending readings from host reading aggregators into the reading store on a timer that
 * defaults to every 10 seconds. Each pass looks up every registered network service for these
 * hosts, walks its hosts, and hands each host's aggregator to RecordOneAggregate. There the next
 * aggregate is taken, optionally sorted and merged with stored readings over the same time span,
 * and then upserted. For LC4 and MEMS device types it is also written as per-channel observations.
 * A failure on one host is logged and the pass moves on; a failure outside the per-host block ends
 * the pass and is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Core.Application;
using Agent.Core.Logging;
using Agent.Core.Settings;
using Agent.Core.SensorNetworks;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Proxy.StorageClasses;

namespace Agent.GeoNet
{
    /// <summary>
    /// Timed service that drains each GarveVio host's reading aggregator into the reading store,
    /// merging with stored rows when the aggregator asks for it.
    /// </summary>
    public class GeoNetSensorRecordingService : SensorRecordingServiceBase
    {
        /// <summary>
        /// Start-of-pass messages go through this summarizer rather than straight to the log
        /// writer; RecordOneAggregate flushes it before each upsert.
        /// </summary>
        readonly LoggingSummarizer summarizeStartLog;

        public GeoNetSensorRecordingService(
            ISettingsProvider settingsProvider, 
            ILogWriter logWriter, 
            Action<Exception> handleException,
            IApplicationWatchdog applicationWatchdog, 
            IApplicationSemaphoreService applicationSemaphoreService,
            ISensorHostReadingRepository sensorHostReadingRepo
            )
            : base(
                settingsProvider, 
                logWriter,
                handleException, 
                applicationWatchdog,
                applicationSemaphoreService,
                sensorHostReadingRepo)
        {
            // The service is enabled unconditionally; no setting is read for it.
            IsEnabled = true;
            summarizeStartLog = new LoggingSummarizer(60, logWriter);
        }

        public override string ThisClassName { get { return "Agent.GeoNet.GeoNetSensorRecordingService"; } }

        /// <summary>
        /// 10 × 1 × 1000 = 10,000 ms, so there are 10 seconds between passes by default.
        /// </summary>
        protected override int DefaultTimerIntervalMilliseconds { get { return 10 * 1 * 1000; } }

        /// <summary>
        /// Triggers the base timer work immediately instead of waiting for the next interval.
        /// </summary>
        public void FireNow()
        {
            FireTimerNow();
        }

        protected override void DoWorkOnTimer()
        {
            RecordAggregateReadings();
        }

        void RecordAggregateReadings()
        {
            summarizeStartLog.Log(new LogEntry(MessageLevel.Detail, ThisClassName, "Start record readings."));
            try
            {
                // Every registered GarveVio network service is visited, and each of its hosts is
                // cast to the proxy type to reach its aggregator.
                var services = ServiceBus.GetServices<ISensorNetworkService<GeoNetSensorHostInfo>>();
                foreach (var service in services)
                {
                    var hosts = service.SensorHosts;
                    // The foreach casts each host to the proxy type. A host of another type throws
                    // InvalidCastException here, outside the per-host try, so the outer catch logs
                    // it and the rest of that pass is skipped.
                    foreach (GeoNetSensorHostProxy host in hosts)
                    {
                        var aggregator = host.Aggregator;
                        var hostName = host.HostInfo.Name;
                        var hostSubType = host.HostInfo.HostSubType;
                        var hostDevicetype = host.HostInfo.DeviceType;
                        var hostId = host.HostInfo.HostId;
                        // Isolates each host, so a failing host is logged and the loop continues
                        // with the next one.
                        try
                        {
                            RecordOneAggregate(aggregator, hostName, hostSubType, hostDevicetype, hostId);
                        }
                        catch (Exception ex)
                        {
                            LogWriter.AddEntry(new LogEntry(MessageLevel.Error, ThisClassName, $"Recording readings for host {hostName} failed: {ex}"));
                        }
                    }
                } //foreach (var service in services)
            } //try
            catch (Exception ex)
            {
                LogWriter.AddEntry(new LogEntry(MessageLevel.Error, ThisClassName, ex.ToString()));
            }
        }

        void RecordOneAggregate(ReadingAggregator<GeoNetFullDataReading, GeoNetSensorHostInfo, GeoNetReadingAggregator> aggregator, 
            string hostName, string hostSubType, string hostDevicetype, Guid hostId)
        {
            // When nothing is queued, the host is skipped without touching the store or the log.
            if (aggregator.CurrentCount <= 0)
            {
                return;
            }
            GeoNetFullDataReading[] readings = aggregator.GetNextAggregate();
            // The aggregate may be null; both counts treat null as zero so the before/after
            // comparison still works.
            var origCount = readings == null ? 0 : readings.Length;
            if (aggregator.NeedsMerging && readings != null)
            {
                // Sorting by time lets the first and last elements give the query window. For
                // example, times 10:05, 10:00 and 10:03 sort to a window of 10:00 to 10:05.
                // Indexing assumes that a non-null aggregate has at least one reading.
                readings = readings.OrderBy(o => o.Time).ToArray();
                var minTime = readings[0].Time;
                var maxTime = readings[readings.Length - 1].Time;
                // Stored readings for this host inside that window are fetched so the aggregator
                // can merge them with the new ones.
                var dbReadings = SensorHostReadingRepo.GetReadings<GeoNetFullDataReading>(aggregator.HostId, minTime, maxTime, true);
                if (dbReadings.Any())
                {
                    // Merging runs only when stored rows exist; otherwise the sorted new readings
                    // are recorded as they are.
                    readings = aggregator.MergeReadings(dbReadings, readings);
                }
            }
            var newCount = readings == null ? 0 : readings.Length;
            if (readings != null)
            {
                // the log file has lots of entries, so flush now to see whats coming
                summarizeStartLog.Flush();
                ((ISensorHostReadingRecorder)SensorHostReadingRepo).UpsertReadings(readings);
                // Min and max are taken again over the final set, since merging may change it and
                // without merging the array may be unsorted.
                var minReadingTime = readings.Min(r => r.Time);
                var maxReadingTime = readings.Max(r => r.Time);
                LogWriter.AddEntry(new LogEntry(MessageLevel.Detail, ThisClassName,
                    $"recorded {readings.Length} readings for serial# {aggregator.Host.SerialNumber}, Reading times: min {minReadingTime:u}, max {maxReadingTime:u}"));
            }
            // Logs only when merging changed the count. For example, 5 new readings merged with
            // stored rows into 8 logs "Started with 5 ... had 8".
            if (origCount != newCount)
            {
                LogWriter.AddEntry(new LogEntry(MessageLevel.Detail, ThisClassName,
                    $"    Started with {origCount} readings, after merging had {newCount} readings."));
            }
            // Per-channel observations are written only for LC4 and MEMS hosts (MEMS axes are read
            // from them); the device type is compared as its enum name string.
            if (hostDevicetype == DeviceType.LC4.ToString() || hostDevicetype == DeviceType.MEMS.ToString())
            {
                if (readings != null)
                {
                    // The channel map for the device type lists channel codes, and each entry gets
                    // its own selection and insert.
                    var map = ChannelMaps.GetDeviceMap(ChannelMaps.DeviceTypeFromString(hostDevicetype));
                    foreach (var rawDataLocation in map)
                    {
                        // Keeps the readings that have a base array and carry raw data with this
                        // entry's code. A map of three codes therefore yields up to three inserts.
                        var validReadings = readings
                            .Where(o => o.HasBaseArray() && o.RawDatas.Exists(n => n.Code == rawDataLocation.Code))
                            .ToList();
                        // Empty selections are skipped, so a channel with no data gets no insert.
                        // The hostId here comes from the host info, while the merge query used
                        // aggregator.HostId.
                        if (validReadings.Count > 0)
                        {
                            ((IObservationRepository)SensorHostReadingRepo).InsertObservations(rawDataLocation, hostId, validReadings);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The new members hide same-named base members, so code holding a GeoNetSensorNetworkInfo
    /// reference sees the base values, not these. ExportInterval and ExportFrequency are nullable
    /// additions.
    /// </summary>
    public class LegacyGeoNetSensorNetworkInfo : GeoNetSensorNetworkInfo
    {
        new public int PollPeriodMinutes { get; set; }
        new public DateTime ExportTime { get; set; }
        public uint? ExportInterval { get; set; }
        public Frequency? ExportFrequency { get; set; }
    }


    public partial class PartialDataComparer : System.Collections.Generic.IEqualityComparer<PartialRawData>
    {
        #region IEqualityComparer<PartialRawData> Members

        /// <summary>
        /// Two items are equal when serial number, sample time and code all match.
        /// </summary>
        public bool Equals(PartialRawData x, PartialRawData y)
        {
            return x.SerialNumber == y.SerialNumber && x.SampleTime == y.SampleTime && x.Code == y.Code;
        }

        public int GetHashCode(PartialRawData obj)
        {
            // Hashes the same three fields as Equals through a value tuple, so equal items always
            // get equal hash codes, as hash-based collections and Distinct require.
            return (obj.SerialNumber, obj.SampleTime, obj.Code).GetHashCode();
        }

        #endregion
    }

    /// <summary>
    /// Plain data holder; the parameterless constructor leaves every id as Guid.Empty and
    /// SequenceNumber as 0.
    /// </summary>
    public class SensorExport
    {
        public SensorExport()
        {
            
        }

        public SensorExport(Guid id, Guid sensorId, Guid hostId, Guid networkId, int sequenceNumber)
        {
            this.Id = id;
            this.SensorId = sensorId;
            this.HostId = hostId;
            this.NetworkId = networkId;
            this.SequenceNumber = sequenceNumber;
        }

        public Guid Id { get; set; }
        public Guid SensorId { get; set; }
        public Guid HostId { get; set; }
        public Guid NetworkId { get; set; }
        public int SequenceNumber { get; set; }
    }
}
