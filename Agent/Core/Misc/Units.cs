using System;
using System.Collections.Generic;
using System.Linq;

namespace Agent.Core.Misc
{
    /// <summary>
    /// Units of a sensor's input or output, as the code names them. Different spellings are kept as
    /// written, since callers compare with them (and with their names).
    /// </summary>
    public enum Units
    {
        Unknown,
        Undefined,
        ArbitraryNonDimensional,
        Digits,
        digits,
        Hz,
        Hertz,
        Bits,
        Count,
        Percent,
        V,
        Volts,
        mV,
        mE,
        C,
        F,
        K,
        Celsius,
        Celcius,
        deg,
        degrees,
        Radian,
        Radians,
        Arcsecond,
        Arcseconds,
        Millimeter,
        StrainMicrostrain,
        cmH2O
    }

    /// <summary>
    /// The kind of quantity a unit measures.
    /// </summary>
    public enum UnitCategory
    {
        none,
        Default,
        Temperature
    }

    public static class UnitsExtensions
    {
        private static readonly Dictionary<Units, string> DisplayStrings = new Dictionary<Units, string>
        {
            { Units.Hz, "Hz" }, { Units.Hertz, "Hz" }, { Units.Percent, "%" }, { Units.Volts, "V" },
            { Units.C, "°C" }, { Units.F, "°F" }, { Units.K, "°K" }, { Units.Celsius, "°C" }, { Units.Celcius, "°C" },
            { Units.deg, "°" }, { Units.degrees, "°" }, { Units.Radian, "rad" }, { Units.Radians, "rad" },
            { Units.Arcsecond, "arcsec" }, { Units.Arcseconds, "arcsec" }, { Units.Millimeter, "mm" },
            { Units.StrainMicrostrain, "µε" }, { Units.ArbitraryNonDimensional, "" }
        };

        /// <summary>
        /// The unit as shown to the user; a unit with no symbol shows its name.
        /// </summary>
        public static string ToDisplayString(this Units units)
        {
            return DisplayStrings.TryGetValue(units, out var display) ? display : units.ToString();
        }

        /// <summary>
        /// The unit named by a display string or by its name; Unknown when none matches.
        /// </summary>
        public static Units ToUnitValue(this string units)
        {
            if (Enum.TryParse(units, out Units named) && Enum.IsDefined(typeof(Units), named))
                return named;
            var shown = ((Units[])Enum.GetValues(typeof(Units))).Where(u => u.ToDisplayString() == units);
            return shown.Any() ? shown.First() : Units.Unknown;
        }

        /// <summary>
        /// Factor from the first unit to the second, for lengths: [from][to].
        /// </summary>
        public static readonly Dictionary<Units, Dictionary<Units, double>> ConversionFactor =
            new Dictionary<Units, Dictionary<Units, double>>
            {
                { Units.Millimeter, new Dictionary<Units, double> { { Units.Millimeter, 1d } } }
            };

        public static readonly Dictionary<UnitCategory, Units[]> UnitsInCategories = new Dictionary<UnitCategory, Units[]>
        {
            { UnitCategory.Temperature, new[] { Units.C, Units.F, Units.K, Units.Celsius, Units.Celcius } },
            { UnitCategory.Default, new[] { Units.Digits, Units.digits, Units.Hz, Units.Hertz, Units.Bits, Units.Count, Units.Percent,
                                            Units.V, Units.Volts, Units.mV, Units.mE } }
        };

        /// <summary>
        /// Units by the names Logview files give them.
        /// </summary>
        public static readonly Dictionary<string, Units> LC2NamesToUnits =
            ((Units[])Enum.GetValues(typeof(Units))).Select(u => u.ToString()).Distinct()
                .ToDictionary(n => n, n => (Units)Enum.Parse(typeof(Units), n));
    }
}
