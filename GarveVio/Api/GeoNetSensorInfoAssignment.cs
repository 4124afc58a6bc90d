/*
 * Holds the calibration settings for one sensor channel assignment, with a factory for neutral
 * defaults.
 */
using System;
using Agent.Core.Misc;

namespace GarveVio.Api
{
    class GeoNetSensorInfoAssignment : IGeoNetSensorInfoAssignment
    {
        /// <summary>
        /// Multipliers, gauge factor and PolynomialB start at 1, every other coefficient, offset
        /// and zero at 0, and both output units at Undefined. StartTime, EndTime and Channel keep
        /// their type defaults, DateTime.MinValue and 0.
        /// </summary>
        public static GeoNetSensorInfoAssignment GetDefaultAssignment()
        {
            return new GeoNetSensorInfoAssignment()
            {
                ThermalFactor = 0,
                ZeroTemperature = 0,
                LinearGageFactor = 1,
                ZeroReading = 0,
                LinearOutputUnits = Units.Undefined,
                LinearMultiplier = 1,
                LinearOffset = 0,
                PolynomialA = 0,
                PolynomialB = 1,
                PolynomialC = 0,
                PolyMultiplier = 1,
                PolyOffset = 0,
                PolynomialOutputUnits = Units.Undefined
            };
        }

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public uint Channel { get; set; }
        /// <summary>
        /// The calibration values are nullable, so null stays distinct from the 0 or 1 the default
        /// assignment sets.
        /// </summary>
        public double? ThermalFactor { get; set; }
        public double? ZeroTemperature { get; set; }
        public double? LinearGageFactor { get; set; }
        public double? ZeroReading { get; set; }
        public Units LinearOutputUnits { get; set; }
        public double? LinearMultiplier { get; set; }
        public double? LinearOffset { get; set; }
        public double? PolynomialA { get; set; }
        public double? PolynomialB { get; set; }
        public double? PolynomialC { get; set; }
        public double? PolyMultiplier { get; set; }
        public double? PolyOffset { get; set; }
        public Units PolynomialOutputUnits { get; set; }
    }
}
