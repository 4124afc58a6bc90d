/*
 * Applies a linear gauge calculation. Unless output is in bits, the frequency is first turned into
 * digits. The zero reading is then subtracted and the result multiplied by the gauge factor, which
 * is negated for LC3A, LC3B and LC3C hosts when LC_R1_R0 is false.
 */
using Agent.Core.SensorNetworks;

namespace GarveVio.Api.Converters
{
    public class LinearConverter : CustomConverter
    {
        public LinearConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
        }

        public override double? Convert(double? counts)
        {
            if (SensorInfo.OutputUnits != Agent.Core.Misc.Units.Bits)
                counts = DigitsConverter.FrequencyToDigits(counts);

            double sign = 1;
            var deviceType = SensorHost.DeviceTypeAsEnum();
            if (deviceType == DeviceType.LC3A || deviceType == DeviceType.LC3B || deviceType == DeviceType.LC3C)
                if (!SensorInfo.LC_R1_R0)
                    sign = -1;

            double? factor = sign * SensorInfo.LinearGageFactor;

            // Example: 2000 Hz gives 4000 digits; with a zero reading of 3900 and a factor of 0.5,
            // the result is 50. Any null input or coefficient yields null.
            double? countsDefl = counts - SensorInfo.ZeroReading;
            return factor * countsDefl;
        }
    }
}
