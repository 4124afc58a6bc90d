/*
 * Shared temperature math for the thermistor converters. It finds a resistance from a divider's
 * A/D reading, applies Steinhart–Hart style equations for three thermistor types, and converts
 * Celsius to the sensor's output units. Every resistance-to-temperature path ends in
 * TempInOutputUnits, so callers receive final units. DefaultThermistor and ResistanceOffset are
 * per-instance settings read on every lookup.
 */
using System;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;

namespace GarveVio.Api.Converters
{
    public abstract class TemperatureConverterBase : CustomConverter
    {
        public ThermistorType DefaultThermistor;

        public double ResistanceOffset;

        public TemperatureConverterBase(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo) : base(sensorHost, sensorInfo) { }

        #region Constants

        public const double HiTemp10KCoefA = 0.00112766979300187;
        public const double HiTemp10KCoefB = 0.000234444184128213;
        public const double HiTemp10KCoefC = 0.0000000847692130592308;
        public const double HiTemp10KCoefD = 0.0000000000117512193579615;

        private const double HiTemp8_2KCoefA = 0.00102569;
        private const double HiTemp8_2KCoefB = 0.0002478265;
        private const double HiTemp8_2KCoefC = 0.0000001289498;

        public const double Aconst = 0.0014051;
        public const double Bconst = 0.0002369;
        public const double Cconst = 0.0000001019;
        public const double Offset = -273.15;

        public static double DegreeCToDegreeK(double degreesC)
        {
            return degreesC + 273.15;
        }

        public static double DegreeCToDegreeF(double degreesC)
        {
            // Example: 25 °C gives 25 × 1.8 + 32 = 77 °F.
            return degreesC*1.8 + 32;
        }

        //Resistance = SeriesReselector * (MaxADCvalue/ADCValue - 1)
        protected double? Resistance(double? adc, uint maxADCValue, double referenceResistor)
        {
            //The reference resistor needs to be known to convert to temperature.
            double rSeries = referenceResistor;
            // Example: maxADCValue 65535 and adc 21845 give 3 − 1 = 2, which is then multiplied by
            // the reference resistor. A null adc gives null; zero gives infinity.
            double? resistance = (maxADCValue/adc -1);
            if (resistance == null)
                return null;
            return rSeries*(double) resistance;
        }

        protected double? TempInOutputUnits(double degreesC)
        {
            // A result within 0.01 of −273.15 °C is treated as no reading and returns null. Any
            // output unit other than F or K, C included, gets Celsius.
            if (Math.Abs(degreesC - Offset) < 0.01)
                return null;

            // Convert to chosen temperature unit
            switch (SensorInfo.OutputUnits)
            {
                case Units.F:
                    return DegreeCToDegreeF(degreesC);
                case Units.K:
                    return DegreeCToDegreeK(degreesC);
                default:
                    return degreesC;
            }
        }

        protected double? TempFromResistance(double resistance)
        {
            // ResistanceOffset, zero unless set, is added first. Any thermistor value other than
            // the 8.2K and 10K types uses the 3K equation.
            resistance += ResistanceOffset;

            switch (DefaultThermistor)
            {
                case ThermistorType.Therm8200:
                    return TempFromResistance8_2K(resistance);
                case ThermistorType.Therm10000:
                    return TempFromResistance10K(resistance);
                default:
                    return TempFromResistance3K(resistance);
            }            
        }

        private double? TempFromResistance3K(double resistance)
        {
            double CTimes = Cconst*Math.Pow(Math.Log(resistance), 3);
            double BTimes = Bconst*Math.Log(resistance);

            // Adding Offset turns the Kelvin result into Celsius. Example: 3000 Ω gives ln R ≈
            // 8.0064 and a sum of about 0.0033541, so 298.14 K, about 24.99 °C.
            double temp = 1/(Aconst + BTimes + CTimes) + Offset;
            return TempInOutputUnits(temp);
        }

        private double? TempFromResistance8_2K(double resistance)
        {
            double CTimes = HiTemp8_2KCoefC*Math.Pow(Math.Log(resistance), 3);
            double BTimes = HiTemp8_2KCoefB*Math.Log(resistance);

            double temp = 1/(HiTemp8_2KCoefA + BTimes + CTimes) + Offset;

            return TempInOutputUnits(temp);
        }

        private double? TempFromResistance10K(double resistance)
        {
            double BTimes = HiTemp10KCoefB*Math.Log(resistance);
            double CTimes = HiTemp10KCoefC*Math.Pow(Math.Log(resistance), 3);
            // The 10K form adds a fifth-power term of ln R to the same scheme.
            double DTimes = HiTemp10KCoefD*Math.Pow(Math.Log(resistance), 5);

            double temp = 1/(HiTemp10KCoefA + BTimes + CTimes + DTimes) + Offset;

            return TempInOutputUnits(temp);
        }

        #endregion Constants
    }
}
