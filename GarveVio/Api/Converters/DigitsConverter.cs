/*
 * Converts frequency to digits as frequency squared over 1000, returning null outside 450 to 6000
 * inclusive.
 */
using Agent.Core.SensorNetworks;

namespace GarveVio.Api.Converters
{
    public class DigitsConverter : CustomConverter
    {
        public DigitsConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
        }

        public override double? Convert(double? counts)
        {
            return FrequencyToDigits(counts);
        }

        public static double? FrequencyToDigits(double? frequency)
        {
            // A null frequency makes both comparisons false and falls through to a null result.
            // Example: 2000 gives 4000.
            if (frequency < 450 || frequency > 6000)
                return null;

            return frequency*frequency/1000;
        }
    }
}
