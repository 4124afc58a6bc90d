/*
 * Passes a frequency through unchanged when it lies within 450 to 6000 inclusive; outside that
 * range it returns null, and null input stays null.
 */
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;

namespace GarveVio.Api.Converters
{
    public class FrequencyConverter : CustomConverter
    {
        public FrequencyConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
        }

        public override double? Convert(double? counts)
        {
            if (counts < 450 || counts > 6000)
                return null;

            return counts;
        }
    }
}
