/*
 * Describes the three LC2 module sizes. A static table maps each DeviceType to its display name,
 * sensor counts and scan limits, and DeviceTypeFromSimpleDescription maps a display name back to a
 * DeviceType.
 */
using System.Collections.Generic;
using Agent.Core.SensorNetworks;

namespace GK_LC_Lib
{
    public class LC2DeviceTypeInfo : IDeviceTypeInfo
    {
        // dictionary of device type to information about the logger.
        public static readonly Dictionary<DeviceType, LC2DeviceTypeInfo> LC2DeviceTypeToTypeInfo =
            new Dictionary<DeviceType, LC2DeviceTypeInfo>
            {
                { DeviceType.LC2Module_1Chan, new LC2DeviceTypeInfo( DeviceType.LC2Module_1Chan, "single", 3) },
                { DeviceType.LC2Module_4Chan, new LC2DeviceTypeInfo( DeviceType.LC2Module_4Chan, "4 channel", 10) },
                { DeviceType.LC2Module_16Chan, new LC2DeviceTypeInfo( DeviceType.LC2Module_16Chan, "16 channel", 30) }
            };

        public LC2DeviceTypeInfo() { }

        /// <summary>
        /// Sensor and thermistor counts both come from LC2Proxy.NumSensors, so they are always
        /// equal. The scan ceiling is 86400 seconds (one day), and iterations are capped at 255.
        /// </summary>
        public LC2DeviceTypeInfo(DeviceType deviceType, string displayName, int minScan)
        {
            Type = deviceType.ToString();
            Name = displayName;
            NumSensors = LC2Proxy.NumSensors(deviceType);
            NumThermistors = LC2Proxy.NumSensors(deviceType);
            MinScanSeconds = minScan;
            MaxScanSeconds = 86400;
            MaxIterations = 255;

        }

        public string Type { get; set; }
        public string Name { get; set; }
        public int NumSensors { get; set; }
        public int NumThermistors { get; set; }
        public int MinScanSeconds { get; set; }
        public int MaxScanSeconds { get; set; }
        public int MaxIterations { get; set; }



        /// <summary>
        /// Matches by substring against the table's display names. Any text that contains neither
        /// "single" nor "4 channel" falls through to the 16-channel type.
        /// </summary>
        public static DeviceType DeviceTypeFromSimpleDescription(string name)
        {
            if(name.Contains("single")) return DeviceType.LC2Module_1Chan;
            if (name.Contains("4 channel")) return DeviceType.LC2Module_4Chan;
            return DeviceType.LC2Module_16Chan;
        }
    }
}
