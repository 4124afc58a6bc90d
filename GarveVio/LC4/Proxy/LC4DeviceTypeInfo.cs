/*
 * Describes each supported device type through two static maps keyed by DeviceType: one to its
 * logger type and one to a prebuilt description with a display name. The constructor resolves the
 * logger type, then fills the sensor count, thermistor count and minimum scan interval from
 * GarveVioLC4Proxy tables for that logger. It also derives the iteration limit from that logger's
 * array capacity, while the maximum scan interval is fixed for all types.
 */
using Agent.Core.SensorNetworks;

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace GarveVio.LC4.Proxy
{
    [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Name is required by lc api")]
    public class LC4DeviceTypeInfo : IDeviceTypeInfo
    {
        const int MAX_SCAN_SECONDS = 86400; // one day
        /// <summary>
        /// Each key used in LC4DeviceTypeToTypeInfo must appear here, because both the constructor
        /// and GetMaxIterations index this map.
        /// </summary>
        public static readonly Dictionary<DeviceType, LC4LoggerType> DeviceTypeToLC4LoggerType = new Dictionary<DeviceType, LC4LoggerType>
        {
            { DeviceType.LC4_VW1_TH1, LC4LoggerType.LC4_VW1_TH1 },
            { DeviceType.LC4_VW4_TH4, LC4LoggerType.LC4_VW4_TH4 },
            { DeviceType.LC4_VW8, LC4LoggerType.LC4_VW8 },
            { DeviceType.LC4_TH8, LC4LoggerType.LC4_TH8 },
            { DeviceType.LC4_VW16_TH16, LC4LoggerType.LC4_VW16_TH16 },
            { DeviceType.LC4_VW32, LC4LoggerType.LC4_VW32 },
            { DeviceType.LC4_TH32, LC4LoggerType.LC4_TH32 },
            { DeviceType.LC4_VW8_TH8, LC4LoggerType.LC4_VW8_TH8 },
            { DeviceType.LC4_VW16, LC4LoggerType.LC4_VW16 },
            { DeviceType.LC4_TH16, LC4LoggerType.LC4_TH16 }
        };
        /// <summary>
        /// Static field initializers run in textual order, so this map must stay below
        /// DeviceTypeToLC4LoggerType; its constructor calls read that map while it is being built.
        /// </summary>
        public static readonly Dictionary<DeviceType, LC4DeviceTypeInfo> LC4DeviceTypeToTypeInfo = new Dictionary<DeviceType, LC4DeviceTypeInfo>
        {
            { DeviceType.LC4_VW1_TH1, new LC4DeviceTypeInfo(DeviceType.LC4_VW1_TH1, "single") },
            { DeviceType.LC4_VW4_TH4, new LC4DeviceTypeInfo(DeviceType.LC4_VW4_TH4, "4 readings / 4 thermistors") },
            { DeviceType.LC4_VW8, new LC4DeviceTypeInfo(DeviceType.LC4_VW8, "8 readings") },
            { DeviceType.LC4_TH8, new LC4DeviceTypeInfo(DeviceType.LC4_TH8, "8 thermistors") },
            { DeviceType.LC4_VW16_TH16, new LC4DeviceTypeInfo(DeviceType.LC4_VW16_TH16, "16 readings / 16 thermistors") },
            { DeviceType.LC4_VW32, new LC4DeviceTypeInfo (DeviceType.LC4_VW32, "32 readings") },
            { DeviceType.LC4_TH32, new LC4DeviceTypeInfo(DeviceType.LC4_TH32, "32 thermistors") },
            { DeviceType.LC4_VW8_TH8, new LC4DeviceTypeInfo(DeviceType.LC4_VW8_TH8, "8 readings / 8 thermistors") },
            { DeviceType.LC4_VW16, new LC4DeviceTypeInfo(DeviceType.LC4_VW16, "16 readings") },
            { DeviceType.LC4_TH16, new LC4DeviceTypeInfo(DeviceType.LC4_TH16, "16 thermistors") }
        };

        public LC4DeviceTypeInfo(DeviceType deviceType, string displayName)
        {
            // An unlisted device type throws KeyNotFoundException here, so a new type needs
            // entries in both maps and in every GarveVioLC4Proxy table read below.
            LC4LoggerType loggerType = DeviceTypeToLC4LoggerType[deviceType];

            // Holds the enum member's name, for example "LC4_VW8" for DeviceType.LC4_VW8.
            Type = deviceType.ToString();
            Name = displayName;
            NumSensors = GarveVioLC4Proxy.NumSensors[loggerType];
            NumThermistors = GarveVioLC4Proxy.NumThermistors[loggerType];
            // The minimum interval varies with the logger type, while the maximum below is the
            // same for every type.
            MinScanSeconds = GarveVioLC4Proxy.ScanSeconds[loggerType];
            MaxScanSeconds = MAX_SCAN_SECONDS;
            // GetMaxIterations looks the logger type up again from the device type rather than
            // reusing the local value.
            MaxIterations = GetMaxIterations(deviceType);
        }

        /// <summary>
        /// The setters are public, and the instances in LC4DeviceTypeToTypeInfo are shared, so a
        /// change to one of these properties affects every caller that reads that entry.
        /// </summary>
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Name is required by lc api")]
        public string Type { get; set; }
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Name is required by lc api")]
        public string Name { get; set; }
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Name is required by lc api")]
        public int NumSensors { get; set; }
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Name is required by lc api")]
        public int NumThermistors { get; set; }
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Name is required by lc api")]
        public int MinScanSeconds { get; set; }
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Name is required by lc api")]
        public int MaxScanSeconds { get; set; }
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Name is required by lc api")]
        public int MaxIterations { get; set; }


        // The logger's array capacity divided by six cache lines worth of data, minus 10 to protect from overflow.
        static int GetMaxIterations(DeviceType deviceType)
        {
            LC4LoggerType loggerType = DeviceTypeToLC4LoggerType[deviceType];

            // Integer division truncates: with MaxArrays = 1000, 1000 / 6 = 166, and 166 - 10 =
            // 156; a MaxArrays value below 66 yields zero or less.
            return GarveVioLC4Proxy.ArrayInfoByType[loggerType].MaxArrays / 6 - 10;
        }
    }
}
