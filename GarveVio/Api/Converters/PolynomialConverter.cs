/*
 * Maps a frequency reading to digits and applies the sensor's quadratic calibration A·d² + B·d +
 * C.
 */
using Agent.Core.SensorNetworks;

namespace GarveVio.Api.Converters
{
    public class PolynomialConverter : CustomConverter
    {
        public PolynomialConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
        }

        public override double? Convert(double? counts)
        {
            var digits = DigitsConverter.FrequencyToDigits(counts);
            // Example: digits 100 with A 0.001, B 0.5 and C −2 give 10 + 50 − 2 = 58.
            return SensorInfo.PolynomialA*(digits*digits)
                   + SensorInfo.PolynomialB*digits
                   + SensorInfo.PolynomialC;
        }
    }
}
