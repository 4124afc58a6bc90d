/*
 * Applies a linear temperature correction to a reading: the input plus the thermal factor times
 * the temperature's offset from the sensor's zero temperature.
 */
using System;
using GarveVio.Api.Converters;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;

namespace GarveVio.Api.Converters
{
    public class ThermCorrectionConverter : CustomConverter
    {
        private readonly IGeoNetSensorInfo _sensorInfo;

        public ThermCorrectionConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
            _sensorInfo = sensorInfo;
        }

        /// <summary>
        /// The correction needs a temperature; only the two-input form applies it.
        /// </summary>
        public override double? Convert(double? input)
        {
            throw new NotImplementedException("ThermCorrectionConverter needs a temperature: use Convert(input, tempDegC)");
        }

        /// <summary>
        /// Example: input 10, factor 0.5, temperature 30 and zero 20 give 10 + 0.5 × 10 = 15. A
        /// null input or temperature gives null.
        /// </summary>
        public override double? Convert(double? input, double? tempDegC)
        {
            return input + _sensorInfo.ThermalFactor*(tempDegC - _sensorInfo.ZeroTemperature);
        }
    }
}
