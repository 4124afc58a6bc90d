/*
 * Builds axis history from observations whose values are already computed. Each observation
 * becomes one data point with its time, array number 1 and its value unchanged. The single-value
 * Convert throws, so running the base GetHistory over raw readings with this converter fails on
 * the first reading that has a value.
 */
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using System;
using System.Collections.Generic;

namespace GarveVio.Api.Converters
{
    public class MEMS6140AxisConverter : CustomConverter
    {
        public const double ArcSecondsPerRadian = 206264.80625;
        public const double DegreesPerRadian = 57.29577951308232;

        private SensorCollection _sensorCollection;

        public MEMS6140AxisConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo, SensorCollection sensorCollection) : base(sensorHost, sensorInfo)
        {
            _sensorCollection = sensorCollection;
        }

        /// <summary>
        /// Taking observations instead of raw readings bypasses the base pipeline, so no thermal
        /// correction, multiplier or offset is applied.
        /// </summary>
        public virtual List<DataPoint> GetHistory(ISensorHostInfo sensorHost, 
            List<Observation> observations)
        {
            var dataPoints = new List<DataPoint>();
            foreach (var observation in observations)
            {
                var dataPoint = new DataPoint
                {
                    TimeStamp = observation.Time,
                    ArrayNumber = 1,
                    Data = observation.Value
                };
                dataPoints.Add(dataPoint);
            }
            return dataPoints;
        }

        public override double? Convert(double? degrees)
        {
            throw new NotImplementedException();
        }
    }
}
