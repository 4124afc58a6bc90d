/*
 * Passes the reading through unchanged, null included; no scaling applies to signal strength.
 */
using Agent.Core.SensorNetworks;

namespace GarveVio.Api.Converters
{
    public class SignalStrengthConverter : CustomConverter
    {
        public SignalStrengthConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
        }

        public override double? Convert(double? counts)
        {            
            return counts;
        }
    }
}
