/*
 * Turns temperature observations into data points in the sensor's output units. Each observation
 * gets its time, array number 1 and its value passed through the base class's TempInOutputUnits.
 */
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using System;
using System.Collections.Generic;

namespace GarveVio.Api.Converters
{
    public class ObservationTemperatureConverter : TemperatureConverterBase
    {
        public ObservationTemperatureConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo) : base(
            sensorHost, sensorInfo)
        {
        }

        /// <summary>
        /// This overload bypasses the base pipeline, so no thermal correction, multiplier or offset
        /// is applied. Observations with null values still produce points, whose Data is null.
        /// </summary>
        public List<DataPoint> GetHistory(
            ISensorHostInfo sensorHost, List<Observation> observations)
        {
            var dataPoints = new List<DataPoint>();
            foreach (var observation in observations)
            {
                var data = new DataPoint
                {
                    TimeStamp = observation.Time,
                    ArrayNumber = 1,
                    Data = Convert(observation.Value)
                };
                dataPoints.Add(data);
            }
            return dataPoints;
        }

        public override double? Convert(double? degC)
        {
            if (degC == null)
                return null;

            return TempInOutputUnits(degC.Value);
        }
    }
}
