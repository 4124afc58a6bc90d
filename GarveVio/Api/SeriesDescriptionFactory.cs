/*
 * Builds display descriptions for data series from a sensor's series id. CreateDisplayDescription
 * switches on that id; most cases create a fixed subclass and copy units and color, and Reading
 * sensors go to GetReadingDescript, which picks a subclass from the output units or calibration
 * flags. CreateArrayNumberDescription makes the host-level array-number series on its own. Unknown
 * ids, and readings with neither units nor calibration that it can use, throw
 * ApplicationException.
 */
using Agent.Core.Misc;
using System;
using GarveVio.Api.SeriesDescriptors;

namespace GarveVio.Api
{
    public class SeriesDescriptionFactory
    {
        public static string ID_ArrayNumber = "ArrayNumber";

        /// <summary>
        /// The sensor key is the host id, a tilde, then Guid.Empty. Zero decimal places suit whole
        /// array numbers.
        /// </summary>
        public static SeriesDisplayDescription CreateArrayNumberDescription(Guid hostId)
        {
            return
                new SeriesDisplayDescription()
                    {
                        Id = Calculation.ArrayNumber, DisplayName = "Array", DisplayDecimalPlaces = 0,
                        SensorKey = $"{hostId}~{Guid.Empty}"
                    };
        }

        public static SeriesDisplayDescription CreateDisplayDescription(string sensorKey, IGeoNetSensorInfo sensorInfo)
        {
            // The three temperature ids also take DisplayName from the sensor's name. Angle and
            // Deflection build on the sensor's own series description, with 4 and 3 decimal
            // places. Any id without a case throws and names the id.
            switch (sensorInfo.SeriesDescript.Id)
            {
                case Calculation.Battery:
                    return new BatterySeriesDescription(sensorKey) { Units = sensorInfo.OutputUnits, ColorCode = sensorInfo.SeriesDescript.ColorCode };
                case Calculation.SignalStrength:
                    return new SignalStrengthDescription(sensorKey) { Units = sensorInfo.OutputUnits, ColorCode = sensorInfo.SeriesDescript.ColorCode };
                case Calculation.NodeTemp:
                    return new NodeTemperatureDescription(sensorKey) { Units = sensorInfo.OutputUnits,ColorCode = sensorInfo.SeriesDescript.ColorCode };
                case Calculation.AuxBat:
                    return new AuxilliaryBatterySeriesDescription(sensorKey) { Units = sensorInfo.OutputUnits, ColorCode = sensorInfo.SeriesDescript.ColorCode };
                case Calculation.Reading:
                    return GetReadingDescript(sensorKey, sensorInfo);
                case Calculation.MemsTherm:
                    return new MEMSTemperatureDescription(sensorKey) { DisplayName = sensorInfo.Name, ColorCode = sensorInfo.SeriesDescript.ColorCode, Units = sensorInfo.OutputUnits };
                case Calculation.Therm:
                    return new SensorTemperatureDescription(sensorKey) { DisplayName = sensorInfo.Name, ColorCode = sensorInfo.SeriesDescript.ColorCode, Units = sensorInfo.OutputUnits };
                case Calculation.AVWTherm:
                    return new AVWTemperatureDescription(sensorKey) {DisplayName = sensorInfo.Name,  ColorCode = sensorInfo.SeriesDescript.ColorCode, Units = sensorInfo.OutputUnits };
                case Calculation.Angle:
                    return new MEMSAxisSeriesDescriptor(sensorInfo.SeriesDescript) { DisplayDecimalPlaces = 4, Units = sensorInfo.OutputUnits, ColorCode = sensorInfo.SeriesDescript.ColorCode };
                case Calculation.Deflection:
                    return new MEMSAxisSeriesDescriptor(sensorInfo.SeriesDescript) { DisplayDecimalPlaces = 3, Units = sensorInfo.OutputUnits, ColorCode = sensorInfo.SeriesDescript.ColorCode };
                default:
                    throw new ApplicationException($"CreateDisplayDescription: unknown id '{sensorInfo.SeriesDescript.Id}'");
            }
        }

        /// <summary>
        /// The order of tests sets precedence: Digits, then Hz, then linear, then polynomial. For
        /// example, a sensor with Hz output and linear enabled gets the frequency description. If
        /// none applies, the exception names the sensor info id.
        /// </summary>
        private static SeriesDisplayDescription GetReadingDescript(string sensorKey, IGeoNetSensorInfo sensorInfo)
        {
            if (sensorInfo.OutputUnits == Units.Digits)
            {
                return new DigitsSeriesDescription(sensorKey) { DisplayName = sensorInfo.Name, ColorCode = sensorInfo.SeriesDescript.ColorCode, Units = sensorInfo.OutputUnits };
            }
            if (sensorInfo.OutputUnits == Units.Hz)
            {
                return new FrequencyDescription(sensorKey) { DisplayName = sensorInfo.Name, ColorCode = sensorInfo.SeriesDescript.ColorCode, Units = sensorInfo.OutputUnits };
            }
            if (sensorInfo.LinearEnabled)
            {
                return new LinearOutputSeriesDescription(sensorKey) { DisplayName = sensorInfo.Name, ColorCode = sensorInfo.SeriesDescript.ColorCode, Units = sensorInfo.OutputUnits };
            }
            if (sensorInfo.PolynomialEnabled)
            {
                return new PolynomialOutputSeriesDescription(sensorKey) { DisplayName = sensorInfo.Name, ColorCode = sensorInfo.SeriesDescript.ColorCode, Units = sensorInfo.OutputUnits };
            }

            throw new ApplicationException(string.Format("GetReadingDescript: Neither linear or poly enabled for reading sensor '{0}'", sensorInfo.SensorInfoId));

        }
    }
}
