/*
 * Holds coefficients for a linear gauge factor with offset, a three-term polynomial and a thermal
 * correction around a zero temperature and reading, plus the units of each result. Json.NET
 * serializes every public field.
 */
using Agent.Core.Misc;

namespace GarveVio.Api.Converters
{
    [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.OptOut)]
    public class CaltetixCoefficients
    {
        public double? LinearGageFactor;
        public double? GageOffset;
        public double? PolynomialA;
        public double? PolynomialB;
        public double? PolynomialC;
        public double? ThermalFactor;
        public double? ZeroTemperature;
        public double? ZeroReading;
        public Units TempUnits;
        public Units PolynomialOutputUnits;
        public Units LinearOutputUnits;
    }
}
