/*
 * Buffers each incoming reading unchanged in a private list instead of combining values.
 * GetAggregatedReading hands back the buffered batch, and MergeReadings leaves the combining of
 * reading arrays to GeoNetMultiChannelReadingAggregator.
 */
using Agent.Core.SensorNetworks;
using GarveVio.Proxy.StorageClasses;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agent.GeoNet
{
    public class GeoNetReadingAggregator : IAggregationHelper<GeoNetFullDataReading, GeoNetSensorHostInfo>
    {
        private readonly List<GeoNetFullDataReading> _readings = new List<GeoNetFullDataReading>();

        /// <summary>
        /// The aggregateReading argument is ignored; the new reading is only queued and then
        /// returned as the running aggregate.
        /// </summary>
        public GeoNetFullDataReading AddValues(GeoNetFullDataReading aggregateReading, GeoNetFullDataReading newReading)
        {
            _readings.Add(newReading);
            return newReading;
        }

        public GeoNetFullDataReading[] GetAggregatedReading(GeoNetFullDataReading aggregateReading, int readingsInTotal,
            TimeSpan aggregationSpan)
        {
            // When the first buffered entry is null, a copy is returned but the buffer is kept for
            // the next call; otherwise the buffer is emptied after copying.
            if (_readings[0] == null)
            {
                return _readings.ToArray();
            }

            var tmp = _readings.ToArray();
            _readings.Clear();
            return tmp;
        }

        public GeoNetFullDataReading[] MergeReadings(GeoNetFullDataReading[] existingReadings,
            GeoNetFullDataReading[] newReadings)
        {
            return GeoNetMultiChannelReadingAggregator.MergeFullDataReadings(existingReadings, newReadings).ToArray();
        }

        public GeoNetFullDataReading GetZeroReading(GeoNetSensorHostInfo sensorHostInfo, DateTime time)
        {
            // Returns an empty reading; neither the host info nor the time is applied to it.
            return new GeoNetFullDataReading();
        }

        public bool NeedsMerging { get; } = true;
    }
}
