/*
 * Converts auxiliary battery counts by host type. GeoNet nodes with Version above 1000 report
 * hundredths of a volt, and older nodes take the battery-voltage result times 3.3. Both logger
 * types pass the value through unchanged.
 */
using Agent.Core.SensorNetworks;
using System;

namespace GarveVio.Api.Converters
{
    public class AuxBatteryConverter: BatteryVoltageConverter
    {
        public AuxBatteryConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
        }

        public override double? Convert(double? counts)
        {
            return UseConverterForHostType(counts, SensorHost.HostType, 
                GeoNetConvert, LC4Convert, LC2Convert);
        }

        private double? GeoNetConvert(double? counts)
        {
            if (SensorHost.Version > 1000)
            {
                return counts / 100.0;
            }

            // base.Convert goes back through the host-type switch into the battery converter's own
            // GeoNet path, so the pack value here is already twice the bits-to-volts result.
            var pack = base.Convert(counts);
            return pack * 3.3;
        }

        private double? LC4Convert(double? counts)
        {
            return counts;
        }

        private double? LC2Convert(double? counts)
        {
            return counts;
        }
    }
}
