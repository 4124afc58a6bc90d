/*
 * Converts a thermistor reading to temperature. Convert passes the host type and the three
 * converters below to UseConverterForHostType. The GeoNet path takes A/D counts through volts and
 * resistance to the base class's thermistor equation. The LC4 and LC2 paths treat their input as
 * Celsius and only change units.
 */
using System;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;

namespace GarveVio.Api.Converters
{
    public class SensorTemperatureConverter : TemperatureConverterBase
    {
        private static readonly double _rSeries = 3000;

        private static readonly double _vRef = 2.5;

        public SensorTemperatureConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
        }

        public override double? Convert(double? counts)
        {
            return UseConverterForHostType(counts, SensorHost.HostType, GeoNetConvert, LC4Convert, LC2Convert);
        }

        public double? GeoNetConvert(double? counts)
        {
            // Zero counts would give zero volts and zero current, so the resistance division would
            // fail; like a missing input, they return null.
            if (counts == null || counts == 0) return null;

            double? volts = new BitsToVoltsConverter(SensorHost, Resolution, _vRef, SensorInfo).Convert(counts);
            double resistance;
            if (volts == null)
                return null;
            resistance = ResistanceFromVolts((double) volts);
            return TempFromResistance(resistance);
        }

        private static double ResistanceFromVolts(double volts)
        {
            double current = volts/_rSeries; //Without resistors
            // Example: 0.5 V gives a current of 0.5/3000 A, so (2.5 − 1.0) × 6000 = 9000 Ω.
            return (_vRef - (2*volts))/current;
        }

        private double? LC4Convert(double? degreesC)
        {
            if (degreesC == null)
                return null;
            return TempInOutputUnits(degreesC.Value);
        }

        private double? LC2Convert(double? degreesC)
        {
            if (degreesC == null)
                return null;
            return TempInOutputUnits(degreesC.Value);
        }
    }
}
