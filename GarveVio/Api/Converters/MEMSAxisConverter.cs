/*
 * Converts tilt readings from a MEMS axis into either an angle or a lateral displacement after
 * applying the sensor's gage factor and zero reading. It can also wrap a batch of observations as
 * data points. The sensor collection supplies the spacing units that displacement needs.
 */
using System;
using System.Collections.Generic;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;

namespace GarveVio.Api.Converters
{
    public class MEMSAxisConverter : CustomConverter
    {
        public const double ArcSecondsPerRadian = 206264.80625;
        public const double DegreesPerRadian = 180.0 / Math.PI;
        private SensorCollection _sensorCollection;

        public MEMSAxisConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo, SensorCollection sensorCollection)
            : base(sensorHost, sensorInfo)
        {
            _sensorCollection = sensorCollection;
        }

        public virtual List<DataPoint> GetHistory(ISensorHostInfo sensorHost, List<Observation> observations)
        {
            var points = new List<DataPoint>();
            foreach (Observation o in observations)
            {
                var point = new DataPoint
                                {TimeStamp = o.Time, ArrayNumber = 1, Data = Convert(o.Value)};
                points.Add(point);
            }

            return points;
        }

        public override double? Convert(double? degrees)
        {
            if (degrees == null)
                return null;

            var gage = SensorInfo.TiltGage ?? 1;
            var zero = SensorInfo.ZeroReading ?? 0;
            // A missing gage defaults to 1 and a missing zero to 0. Example: reading 1.5 with zero
            // 0.5 and gage 1 gives 1 degree, about 0.017453 radians, or 3600 arcseconds for an
            // Angle series.
            degrees = gage * (degrees - zero);
            var radians = degrees.Value/DegreesPerRadian;

            if (SensorInfo.SeriesDescript.Id == SeriesDescriptors.Calculation.Angle)
            {
                if (SensorInfo.OutputUnits == Units.Radians)
                    return radians;
                if (SensorInfo.OutputUnits == Units.Arcseconds)
                    return radians*ArcSecondsPerRadian;
                return degrees;
            }

            try
            {
                // Displacement is spacing × sin(angle), scaled from the collection's spacing units
                // to the output units. A missing MEMS collection, or any exception from the
                // lookup, returns null.
                return (_sensorCollection.MemsCollection != null)
                           ? SensorInfo.Spacing*Math.Sin(radians)*
                             UnitsExtensions.ConversionFactor[UnitsExtensions.ToUnitValue(_sensorCollection.MemsCollection.SpacingUnits)][SensorInfo.OutputUnits]
                           : null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }
}
