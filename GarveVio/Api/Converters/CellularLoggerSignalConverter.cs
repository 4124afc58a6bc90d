/*
 * Signal-strength converter whose Convert passes counts through unchanged. Its history runs the
 * shared base pipeline and then overwrites every point's value with NaN, keeping only timestamps
 * and array numbers.
 */
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using System;
using System.Collections.Generic;

namespace GarveVio.Api.Converters
{
    public class CellularLoggerSignalConverter:CustomConverter
    {
        public CellularLoggerSignalConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
        }

        public override List<DataPoint> GetHistory(ISensorHostInfo sensorHost, ISensorHostReading[] readings)
        {
            var dataPoints = base.GetHistory(sensorHost, readings);
            foreach (var dataPoint in dataPoints)
            {
                // Because NaN is written after the base call, any temperature correction or
                // multiplier and offset from the base is discarded as well.
                dataPoint.Data = double.NaN;
            }
            return dataPoints;
        }

        public override double? Convert(double? counts)
        {
            return counts;
        }
    }
}
