/*
 * Holds lookup tables for LC sensor setup. Sensor model strings map to a sensor type number and a
 * frequency-band text, and the type number maps to its accepted digits range. Thermistor codes map
 * to labels, with separate tables for LC4 and LC2. Every type number used in SensorTypes (0, 1, 3,
 * 5 and 6) is a key of DigitsRanges, so any model found in SensorTypes can always find its range.
 */
using System;
using System.Collections.Generic;

namespace Agent.GeoNet.LC4
{
    public class ReadingSensor
    {
        /// <summary>
        /// Key into SensorMappings.DigitsRanges.
        /// </summary>
        public UInt16 Type { get; set; }
        public String Description { get; set; }
    }

    public class DigitsRange
    {
        /// <summary>
        /// Bounds are fixed after construction because the setters are private.
        /// </summary>
        public DigitsRange(int min, int max)
        {
            MinDigits = min;
            MaxDigits = max;
        }

        public int MinDigits { get; private set; }
        public int MaxDigits { get; private set; }

        public bool InRange(double value)
        {
            // Both bounds are inclusive. For type 3 (160 to 1440), 1440 is in range and 1440.5 is
            // not.
            return value >= MinDigits && value <= MaxDigits;
        }
    }

    public static class SensorMappings
    {
        public static Dictionary<UInt16, DigitsRange> DigitsRanges = new Dictionary<UInt16, DigitsRange>
        {
            { 0, new DigitsRange(160, 20250) },
            { 1, new DigitsRange(1960, 12250) },
            { 2, new DigitsRange(7840, 20250) },
            { 3, new DigitsRange(160, 1440) },
            { 4, new DigitsRange(1440, 7840) },
            { 5, new DigitsRange(6250, 20250) },
            { 6, new DigitsRange(640, 2560) }
        };

        /// <summary>
        /// Used both as a SensorTypes key, with type 0 and an empty description, and as the LC4
        /// thermistor label for code "0".
        /// </summary>
        public static String NoSensor = "<none>";

        public static Dictionary<String, ReadingSensor> SensorTypes = new Dictionary<string, ReadingSensor>
            {
                { NoSensor, new ReadingSensor() { Type = (UInt16)0, Description = "" } },
                { "4000", new ReadingSensor() { Type = (UInt16)3, Description = "400-1200 Hz"} },
                { "4100", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4200", new ReadingSensor() { Type = (UInt16)3, Description = "400-1200 Hz"} },
                { "4204", new ReadingSensor() { Type = (UInt16)6, Description = "800-1600 Hz"} },
                { "4202", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "421X", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4300BX", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4300EX", new ReadingSensor() { Type = (UInt16)5, Description = "2500-4500 Hz"} },
                { "4300NX", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4400", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4420", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4450", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4500", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4600", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4651", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4675", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4700", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4800", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4850", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4900", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4910", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4911", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} },
                { "4912", new ReadingSensor() { Type = (UInt16)1, Description = "1400-3500 Hz"} }
            };

        public const int StandardThermistorValue = 0;
        /// <summary>
        /// Equal to StandardThermistorValue, which is 0.
        /// </summary>
        public static int NoThermistor = StandardThermistorValue;

        public static Dictionary<String, String> LC4ThermistorTypes = new Dictionary<String, String>
            {
                { "0", NoSensor },
                { "1", "Standard" }, 
                { "2", "High-Temp 8.2k" }, 
                { "3", "High-Temp 10k" } 
            };

        public static Dictionary<String, String> LC2ThermistorTypes = new Dictionary<String, String>
            {
                { StandardThermistorValue.ToString(), "Standard" },
                { "1", "High-Temp 8.2k" },
                { "2", "High-Temp 10k" }
            };
    }
}
