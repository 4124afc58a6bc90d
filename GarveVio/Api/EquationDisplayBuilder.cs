/*
 * Turns a sensor's calibration settings into a readable formula string, or returns an empty string
 * unless the mapping location name starts with "Reading". BuildEquationString picks one core
 * expression for the brackets: square-root frequency, raw digits, linear or polynomial. It can add
 * a temperature term inside the same brackets, then appends the multiplier and offset after them.
 * The helpers put values straight after fixed "+" or "-" signs, so a final pass collapses the sign
 * pairs that negative values produce.
 */
using System;

namespace GarveVio.Api
{
    public static class EquationDisplayBuilder
    {
        private const string R1Squared = "R₁²";
        private const string R1        = "R₁";

        public static string BuildEquationString(IGeoNetSensorInfo info)
        {
            try
            {
                // A null location or name throws here, and that is caught so the method returns
                // empty instead of failing.
                var shouldRun = info.MappingRawDataLocation.Name.StartsWith("Reading");
                if (!shouldRun)
                    return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
           
            string equationDisplay = "Output = ";

            equationDisplay += "[";

            //get frequency
            if (info.Category.ToString() == "Default" && info.InputUnits.ToString() == "Hertz")
                equationDisplay += "√(R₁ * 1000)";
            //get digits
            else if (info.Category.ToString() == "Default" && info.InputUnits.ToString() == "Digits")
                equationDisplay += R1;
            //linear enabled
            else if (info.LinearEnabled)
                equationDisplay += BuildLinearEquation(info);
            //otherwise build it as polynomial
            else
                equationDisplay += BuildPolynomialEquation(info);

            //temperature correction can exist on any category
            if (info.ThermalZeroEnabled)
                equationDisplay = AppendTemperatureCorrection(info, equationDisplay);

            equationDisplay += "] ";

            equationDisplay = AppendMultiplierAndOffset(info, equationDisplay);

            // Example: C = -3 gives "+ -3", which becomes "- 3"; a zero reading of -5 in the
            // linear form gives "(R₁ - -5)", which becomes "(R₁ + 5)".
            if (equationDisplay.Contains("- +"))
                equationDisplay = equationDisplay.Replace("- +", "- ");
            if (equationDisplay.Contains("+ -"))
                equationDisplay = equationDisplay.Replace("+ -", "- ");
            if (equationDisplay.Contains("- -"))
                equationDisplay = equationDisplay.Replace("- -", "+ ");
            
            return equationDisplay;
        }

        private static string BuildPolynomialEquation(IGeoNetSensorInfo info)
        {
            // Unset coefficients fall back to A = 0, B = 1, C = 0, so an empty polynomial shows as
            // "0 * R₁² + 1 * R₁ + 0".
            return string.Format("{0} * {1} + ", info.PolynomialA ?? 0, R1Squared) +
                   string.Format("{0} * {1} + {2}", info.PolynomialB ?? 1, R1, info.PolynomialC ?? 0);
        }

        private static string BuildLinearEquation(IGeoNetSensorInfo info)
        {
            return string.Format("{0} * (R₁ - {1})",
                                 info.LinearGageFactor ?? 1, info.ZeroReading ?? 0);
        }

        private static string AppendTemperatureCorrection(IGeoNetSensorInfo info,
                                                          string input)
        {
            return input + string.Format(" + {0} * (T₁ - {1})",
                                         info.ThermalFactor, info.ZeroTemperature ?? 0);
        }

        private static string AppendMultiplierAndOffset(IGeoNetSensorInfo info, string input)
        {
            return input + string.Format(" * {0} + {1}",
                                         info.Multiplier ?? 1, info.Offset ?? 0);
        }
    }
}
