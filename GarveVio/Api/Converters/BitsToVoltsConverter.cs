/*
 * Scales a raw A/D count to volts: count divided by the resolution, times the reference voltage;
 * null stays null.
 */
using System;
using GarveVio.Api.Converters;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;

namespace GarveVio.Api.Converters
{
    public class BitsToVoltsConverter : CustomConverter
    {
        private readonly uint _resolution;
        private readonly double _refVolts;

        public BitsToVoltsConverter(ISensorHostInfo sensorHost, uint resolution, double refVolts, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
            _resolution = resolution;
            _refVolts = refVolts;
        }

        /// <summary>
        /// Example: 2048 counts at resolution 4096 with a 2.5 V reference give 0.5 × 2.5 = 1.25 V.
        /// </summary>
        public override double? Convert(double? counts)
        {
            return (counts/_resolution)*_refVolts;
        }
    }
}
