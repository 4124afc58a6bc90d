/*
 * Describes where one channel's raw value sits in a host reading, and reads it out. For GeoNet
 * readings it finds the raw block whose code minus the base code equals PartialIndex and unpacks a
 * 16-bit value or a float at Offset words in. For LC readings it picks a named field or indexes
 * the Readings or Thermistors arrays by PartialIndex. Name drives both the LC lookup and the
 * classification helpers through its prefixes. LoggerChannel and SensorChannel map index and
 * offset to channel numbers for GeoNet and LC4 only.
 */
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using GarveVio.Proxy.StorageClasses;
using Newtonsoft.Json;
using ProtocolHelper.DataFieldTypes;
using System;

namespace GarveVio.Api.MultiChannelReadings
{
    public class RawDataLocation
    {
        public bool IsReal;
        public string Name { get; set; }
        public uint PartialIndex;
        public uint Offset;
        public ChannelSize Size;

        [JsonConstructor]
        public RawDataLocation(string name, uint partialIndex, uint offset, 
            ChannelSize size, bool isReal)
        {
            this.Name = name;
            this.PartialIndex = partialIndex;
            this.Offset = offset;
            this.Size = size;
            this.IsReal = isReal;
        }
        /// <summary>
        /// Short form: a half-size channel at offset 0, marked not real.
        /// </summary>
        public RawDataLocation(string name, uint index) : this(name, index, 0, ChannelSize.Half, false)
        {
        }
        public ushort Code
        {
            // Code is the counterpart of the match in GetGeoNetRawData: PartialIndex plus the base
            // array code, cast to ushort.
            get { return (ushort) (PartialIndex + GeoNetFullDataReading.BaseArrayCode); }
        }
        /// <summary>
        /// All five fields must match, and names are compared case-sensitively.
        /// </summary>
        public bool SameLocation(RawDataLocation location)
        {
            return location.IsReal == IsReal && location.Name == Name &&
                   location.Offset == Offset && location.PartialIndex == PartialIndex &&
                   location.Size == Size;
        }
        public double? GetRawData(ISensorHostReading reading)
        {
            if (reading is GeoNetFullDataReading)
                return GetGeoNetRawData((GeoNetFullDataReading)reading);
            if (reading is LCDataReading)
                return GetLCReading((LCDataReading) reading);
            throw new ApplicationException("RawDataLocation GetRawData: unknown type of reading: '"
                + reading.GetType().ToString() + "'");

        }
        public void SetLCReadingRawData(LCDataReading reading, double? value)
        {
            // Only Reading-prefixed locations may be written; the value is narrowed to float on
            // storage.
            if (!IsReading())
            {
                throw new ApplicationException("SetLCReadingRawData: Raw data location '" + Name + "' is not an LC reading");
            }
            reading.Readings[(int) PartialIndex] = (float?)value;
        }
        public bool IsReading()
        {
            return Name.StartsWith("Reading");
        }
        public bool IsThermistor()
        {
            // MEMSTherm names count as thermistors too, so IsThermistor is true wherever
            // IsMEMSThermistor is.
            return Name.StartsWith("Therm") || Name.StartsWith("MEMSTherm");
        }
        public bool IsNodeTemp()
        {
            return Name == "NodeTemp";
        }
        public bool IsNodeSensor()
        {
            return Name == "NodeTemp" || Name == "AuxBat" || Name == "Battery" || 
                Name == "SignalStrength";
        }
        public bool IsMEMSThermistor()
        {
            return Name.StartsWith("MEMSTherm");
        }
        public bool IsMEMSSensor()
        {
            return Name.StartsWith("Axis");
        }
        public string DisplayName
        {
            get
            {
                // Example: "Reading_3" shows as "Reading 3" and "Therm_2" as "Thermistor 2".
                // "MEMSTherm_1" also gets the Thermistor label, and names without an underscore
                // are returned as they are.
                string[] parts = Name.Split('_');
                if (parts.Length > 1)
                {
                    if (IsReading())
                        return "Reading " + parts[1];
                    if (IsThermistor())
                        return "Thermistor " + parts[1];
                }
                return Name;
            }
        }
        private double? GetGeoNetRawData(GeoNetFullDataReading reading)
        {
            // A GeoNet reading yields one battery value. When its config marks an auxiliary
            // battery the Battery location gives null; otherwise the AuxBat location does.
            if ((reading.ConfigValue.AuxBat && Name == "Battery") 
                || (!reading.ConfigValue.AuxBat && Name == "AuxBat"))
            {
                return null;
            }
            double? ret = null;
            // Every block is scanned and the last matching one wins; with no match the result is
            // null.
            foreach (PartialRawData raw in reading.RawDatas)
            {
                if (raw.Code - GeoNetFullDataReading.BaseArrayCode == PartialIndex)
                {
                    // Offset counts 16-bit words, so it is doubled into a byte offset; for
                    // example, Offset 2 starts at byte 4.
                    uint byteOffset = Offset * 2;
                    switch (Size)
                    {
                        case ChannelSize.Full:
                            // Readings with Version under 1000, and MEMSX nodes up to Version
                            // 1015, use SBE byte order; all others are little-endian.
                            var fof = new FloatOrderField(
                                        reading.Version < 1000 || (reading.Version <= 1015 && reading.ConfigValue.GetFirmwareNodeType() == ConfigInfo.FirmwareNodeType.MEMSX)
                                            ? Int32ByteOrder.SBE
                                            : Int32ByteOrder.Little
                                    );

                            fof.UnPack(raw.RawData, ref byteOffset);
                            ret = fof.Value;
                            // A float equal to -999999 is returned as null.
                            if (ret == -999999)
                                ret = null;
                            break;
                        case ChannelSize.Half:
                            var ushortField = new UInt16DataField(true);
                            ushortField.UnPack(raw.RawData, ref byteOffset);
                            ret = ushortField.Value;
                            break;
                        case ChannelSize.Double:
                            throw new NotImplementedException("no double sizes supported yet");
                    }
                }
            }
            return ret;
        }
        private double? GetLCReading(LCDataReading reading)
        {
            // Battery, AuxBat and NodeTemp map to named LC fields; other names are resolved by
            // prefix.
            switch (Name)
            {
                case "Battery":
                    float? results = reading.Battery;
                    return results != null ? results.Value : (double?) null;
                case "AuxBat":
                    results = reading.AuxBattery;
                    return results != null ? results.Value : (double?) null;
                case "NodeTemp":
                    results = reading.LCTemperatureC;
                    return results != null ? results.Value : (double?) null;
                default:
                    if (IsReading())
                        return reading.Readings[(int) PartialIndex];
                    if (IsThermistor())
                    {
                        results = reading.Thermistors[(int)PartialIndex];
                        return results != null ? results.Value : (double?)null;
                    }
                    break;
            }
            // Names matching no case or prefix, such as Axis names, end here and throw.
            throw new ApplicationException("RawDataLocation GetLCReading: unknown mapping name '"+ Name +"'");
        }

        public int LoggerChannel(Agent.Core.SensorNetworks.DeviceType type)
        {
            switch (type)
            {
                case Agent.Core.SensorNetworks.DeviceType.GeoNet:
                // Example: PartialIndex 2 with Offset 0, 2 or 8 gives 3; any other offset gives 4.
                case Agent.Core.SensorNetworks.DeviceType.LC4: return (int)(PartialIndex * 2) + (Offset == 0 || Offset == 2 || Offset == 8 ? -1 : 0);
                default: throw new NotImplementedException("unfinished code path");
            }
        }

        public int SensorChannel(Agent.Core.SensorNetworks.DeviceType type)
        {
            switch (type)
            {
                case Agent.Core.SensorNetworks.DeviceType.GeoNet:
                // Non-real locations return 0; real ones are channel 1 at offset 0 or 4, and
                // channel 2 otherwise.
                case Agent.Core.SensorNetworks.DeviceType.LC4: if (!IsReal) return 0;

                    if (Offset == 0 || Offset == 4) return 1;
                    else return 2;
                default: throw new NotImplementedException("unfinished code path");
            }
        }
    }
}
