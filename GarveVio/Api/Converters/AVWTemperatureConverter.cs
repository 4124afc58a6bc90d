/*
 * Turns AVW temperature counts into a temperature. On hosts with Version above 1000 the count is
 * used directly as a resistance, while older hosts first convert the ADC count to ohms. Both paths
 * end in the base class's TempFromResistance.
 */
using Agent.Core.SensorNetworks;
using System;

namespace GarveVio.Api.Converters
{
    public class AVWTemperatureConverter:TemperatureConverterBase
    {
        public AVWTemperatureConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
        }

        public override double? Convert(double? counts)
        {
            // A zero count is treated as no reading, which also keeps ResistanceFromADC from
            // dividing by zero.
            if (counts == null || counts == 0)
                return null;

            if (SensorHost.Version > 1000)
            {
                return TempFromResistance(counts.Value);
            }
            double ohms = ResistanceFromADC(counts.Value);
            return TempFromResistance(ohms);
        }

        private double ResistanceFromADC(double counts)
        {
            // Example: 511.5 counts gives 3000 * (2 - 1) = 3000 ohms.
            return 3000.0 * (1023.0/counts - 1.0); // Converting ADC units to Ohms
        }
    }
}
