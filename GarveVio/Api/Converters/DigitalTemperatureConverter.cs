/*
 * Turns a raw temperature count into the sensor's output units, chosen by host version. Newer
 * hosts send signed hundredths of a degree Celsius; older ones send a divider reading that is
 * converted through resistance.
 */
using System;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;

namespace GarveVio.Api.Converters
{
    public class DigitalTemperatureConverter : TemperatureConverterBase
    {
        public DigitalTemperatureConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
        }

        public override double? Convert(double? counts)
        {
            if (counts == null) return null;
            // Tide gauges switch to the signed format at version 1000, other device types at 790.
            int deviceBitCutoff = SensorHost.DeviceTypeAsEnum() == DeviceType.TideGauge ? 1000 : 790;

            // We are using 16 bit values    
            if (SensorHost.Version >= deviceBitCutoff)
            {
                // Reinterprets the low 16 bits as signed: 65036 becomes −500, which is −5.00 °C.
                var shortCounts = unchecked((short) (int) counts);
                return TempInOutputUnits(shortCounts/100.0);
            }
            else
            {
                // Example: 21845 counts give (65535/21845 − 1) × 10000 = 20000 Ω. The thermistor
                // type is set on this instance before the lookup.
                var resistence = Resistance(counts, (uint) _atoDResolution, _rSeries);
                DefaultThermistor = ThermistorType.Therm10000;
                if (resistence != null)
                    return TempFromResistance((double) resistence);
                else
                    return null;
            }
        }

        private static readonly double _rSeries = 10000;
        private static readonly int _atoDResolution = 65535;
    }
}
