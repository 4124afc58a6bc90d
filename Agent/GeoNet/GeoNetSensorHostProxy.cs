/*
 * Fetches readings for the one host in HostInfo and passes them to a ReadingAggregator. GetReading
 * asks the supplied delegate for raw partial readings, keeps those matching the host's serial
 * number and removes them from the delegate's list. It combines them into full readings stamped
 * with the HostId and feeds each to the aggregator. It also updates the host's ReadingsAvailable
 * and LastGoodDataTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using GarveVio.Proxy.StorageClasses;

namespace Agent.GeoNet
{
    internal class GeoNetSensorHostProxy : ISensorHostProxy<GeoNetSensorHostInfo>
    {
        private const string ThisClassName = "Agent.GeoNet.GeoNetSensorHostProxy";
        private readonly Func<bool, ISensorHostInfo, List<PartialRawData>> _provideReadings;

        /// <summary>
        /// Static, so every new proxy replaces the log writer used by all instances.
        /// </summary>
        private static ILogWriter _logWriter;

        public GeoNetSensorHostProxy(
            Func<bool, ISensorHostInfo, List<PartialRawData>> ProvideReadings,
            ILogWriter logWriter)
        {
            _provideReadings = ProvideReadings;
            _logWriter = logWriter;
            Aggregator = new ReadingAggregator<GeoNetFullDataReading, GeoNetSensorHostInfo, GeoNetReadingAggregator>(this);
        }

        public GeoNetSensorHostInfo HostInfo { get; set; }

        public ReadingAggregator<GeoNetFullDataReading, GeoNetSensorHostInfo, GeoNetReadingAggregator> Aggregator { get; }

        public bool GetReading(bool firstHost)
        {
            var partialReadings = _provideReadings(firstHost, HostInfo);
            // HostInfo.SerialNumber must parse as a uint, or this throws on every call.
            var hostReadings =
                partialReadings.Where(o => o.SerialNumber == uint.Parse(HostInfo.SerialNumber)).ToList();

            var badReadingsCount = hostReadings.Count(a => a.Code == GeoNetFullDataReading.BaseArrayCode);
            // uint minus int is evaluated as long, so the Max clamps at zero: 3 available and 5
            // bad gives -2, stored as 0.
            HostInfo.ReadingsAvailable = (uint)Math.Max(0, HostInfo.ReadingsAvailable - badReadingsCount);

            // Removing the host's entries leaves only readings for other serial numbers in the
            // list the delegate returned.
            foreach (var partialReading in hostReadings)
                partialReadings.Remove(partialReading);

            var fullDataReadings = new List<GeoNetFullDataReading>();
            fullDataReadings = GeoNetMultiChannelReadingAggregator.AddToExistingFullDataReadings(fullDataReadings, hostReadings).ToList();

            foreach (var fullDataReading in fullDataReadings)
            {
                fullDataReading.HostId = HostInfo.HostId;
                Aggregator.ReadingReceived(fullDataReading);
            }

            // With no full readings, false is returned and LastGoodDataTime is left unchanged.
            if (fullDataReadings.Count <= 0)
                return false;

            // Takes the latest sample time per reading code and then the smallest of those: code A
            // ending 10:00 and code B ending 10:05 yields 10:00.
            var newestReading = hostReadings
                .GroupBy(o => o.Code)
                .Select(g => new
                {
                    g.Key,
                    MaxSampleTime = g.Max(o => o.SampleTime)
                })
                .OrderBy(g => g.MaxSampleTime)
                .FirstOrDefault();
            var newestSampleTime = newestReading?.MaxSampleTime ?? DateTime.MinValue;

            if (newestSampleTime > HostInfo.LastGoodDataTime)
                HostInfo.LastGoodDataTime = newestSampleTime;

            _logWriter.AddEntry(
                new LogEntry(MessageLevel.Debug, ThisClassName,
                    $"got {fullDataReadings.Count} readings from node {HostInfo.SerialNumber}"));

            // Returns true when readings were received.
            return true;
        }

        public DateTime LastGoodCommunicationTime { get; private set; }
    }
}
