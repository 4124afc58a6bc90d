/*
 * Declares the calibration values a sensor assignment carries: thermal factor and zero
 * temperature, then linear and polynomial coefficients, each of these two with its own output
 * units, multiplier and offset.
 */
using Agent.Core.Misc;

namespace GarveVio.Api
{
    public interface IGeoNetSensorInfoAssignment
    {
        /// <summary>
        /// Nullable, so an unset value differs from zero.
        /// </summary>
        double? ThermalFactor { get; set; }
        double? ZeroTemperature { get; set; }
        double? LinearGageFactor { get; set; }
        double? ZeroReading { get; set; }
        Units LinearOutputUnits { get; set; }
        double? LinearMultiplier { get; set; }
        double? LinearOffset { get; set; }
        double? PolynomialA { get; set; }
        double? PolynomialB { get; set; }
        double? PolynomialC { get; set; }
        double? PolyMultiplier { get; set; }
        double? PolyOffset { get; set; }
        Units PolynomialOutputUnits { get; set; }
    }
}
