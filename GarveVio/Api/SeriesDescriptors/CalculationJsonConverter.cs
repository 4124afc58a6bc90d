using Newtonsoft.Json;
using System;
using System.Text.RegularExpressions;

namespace GarveVio.Api.SeriesDescriptors
{
    /// <summary>
    /// This class was derived from StringEnumConverter. It was added to support backward compatibility.
    /// It strips a trailing '_' plus digits suffix from the string enum value
    /// and converts the value "Thermistor" to the Therm value.
    /// </summary>
    public class CalculationJsonConverter : Newtonsoft.Json.Converters.StringEnumConverter
    {
        /// <summary>
        /// Reads a stored calculation name, accepting older suffixed and renamed spellings.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            string enumText = (string)reader.Value;

            // The suffix must be stripped first, so "Thermistor_1" becomes "Thermistor" before the
            // rename below; "Battery_2" becomes "Battery".
            enumText = Regex.Replace(enumText, @"_\d+$", "");

            if (enumText == "Thermistor")
            {
                enumText = Calculation.Therm.ToString();
            }

            // Parsing ignores case, and Enum.TryParse also accepts numeric text.
            if (Enum.TryParse(enumText, true, out Calculation calc))
            {
                return calc;
            }

            // Any name that still fails to parse stops deserialisation here instead of falling
            // back to a default.
            throw new ApplicationException("ConversionTypeConverter: unknown enum value '" + enumText + "'");
        }
    }
}
