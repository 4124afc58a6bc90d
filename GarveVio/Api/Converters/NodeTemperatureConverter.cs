using System;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;

namespace GarveVio.Api.Converters
{
    public class NodeTemperatureConverter : TemperatureConverterBase
    {
        public NodeTemperatureConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
            // The label is fixed at construction, so a later change to OutputUnits does not update
            // it.
            Label = TemperatureLabel(SensorInfo.OutputUnits);
        }

        private static string TemperatureLabel(Units units)
        {
            switch (units)
            {
                case Units.C:
                    return "°C";
                case Units.F:
                    return "°F";
                case Units.K:
                    return "°K";
                default:
                    return "?";
            }
        }

        public string Label { get; private set; }

        /// <summary>
        /// Dispatches on host type. LC4 and LC2 hosts already report degrees C and only need unit
        /// conversion.
        /// </summary>
        public override double? Convert(double? counts)
        {
            return UseConverterForHostType(counts, SensorHost.HostType, GeoNetConvert, LC4Convert, LC2Convert);
        }

        private double? GeoNetConvert(double? counts)
        {
            // Firmware after version 1000 sends signed hundredths of a degree in an unsigned
            // 16-bit field. Values above 40000 are wrapped negative, so 65486 becomes -50, which
            // is -0.50.
            if (SensorHost.Version > 1000)
            {
                if (counts > 40000 && counts != null)
                    counts = counts - 65536;
                if (counts == null) return null;
                return counts/100.0;
            }
            else
            {
                // Older firmware sends an A/D count that is scaled against a 2.5 V reference and
                // then run through the quadratic below.
                if (counts == null) return null;
                var volts = new BitsToVoltsConverter(SensorHost, Resolution, 2.5, SensorInfo).Convert((int) counts);
                if (volts != null)
                    return NodeRawTemperatureToDegrees((double) volts);
                return null;
            }
        }

        // The thermistor is connected to a +2.5 V voltage reference and a 330 ohm resistor that forms a voltage divider. 
        // This voltage, which is measured by an A/D inside of the MSP40, is the temperature indicator. 
        // As the resistance of the thermistor increases, the voltage that the thermistor can sink also increases producing 
        // a higher A/D voltage value.  The voltage measured by the A/D thus has an inverse relationship with the temperature.  
        private double? NodeRawTemperatureToDegrees(double volts)
        {
            // This solves A·T² + B·T + (C − mV) = 0 for T using the negative root, then adds the
            // offset.
            var DegreesC = (-TempBCoef - Math.Sqrt(Math.Pow(TempBCoef, 2) - (4*TempACoef)*(TempCCoef - (volts*1000))))/
                           (2*TempACoef);
            DegreesC += TempOffest;
            return TempInOutputUnits(DegreesC);
        }

        public const double TempACoef = -0.00262;
        public const double TempBCoef = -8.194;

        public const double TempCCoef = 1324;
        public const double TempOffest = 30;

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
