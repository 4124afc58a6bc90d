/*
 * Describes one GeoNet node in serializable form. The parameterised constructor fills it from the
 * node's NodeInfo and its network service, and works out the device type. A network supervisor is
 * marked and returns early. Any other node gets model and channel range from a blocking
 * logger-info API call, and its type comes from the model or else from the firmware node type.
 * DeviceType is stored as a string, and the two parse helpers throw ApplicationException when it
 * names no DeviceType member.
 */
using System;
using System.Text;
using Agent.Core.SensorNetworks;
using GarveVio.Api;
using GarveVio.Proxy.StorageClasses;
using Newtonsoft.Json;

namespace Agent.GeoNet
{
    /// <summary>
    /// With OptOut, Newtonsoft serializes every public member unless it is explicitly excluded, so
    /// all the properties below travel with the object.
    /// </summary>
    [JsonObject(MemberSerialization.OptOut)]
    public class GeoNetSensorHostInfo : ISensorHostInfo
    {
        //for serialization
        public GeoNetSensorHostInfo()
        {
        }

        public GeoNetSensorHostInfo(NodeInfo info, GeoNetSensorNetworkService networkService)
        {
            SerialNumber = info.SerialNumber.ToString();
            NetworkId = networkService.NetworkInfo.NetworkId;
            HostType = networkService.HostType;
            HostSubType = networkService.HostSubtype;
            Version = info.Version;

            // The parsed configuration decides both the supervisor branch and the firmware
            // fallback for the device type.
            var cfg = ConfigInfo.ConfigInfoFactory(info.Version, info.Configuration);
            if (cfg.IsNetSuper)
            {
                // Supervisors skip the logger lookup, so Model, MinChannel, MaxChannel and the
                // wired/satellite flags keep their default values.
                IsNetworkSupervisor = cfg.IsNetSuper;
                DeviceType = Core.SensorNetworks.DeviceType.geonetnetsuper.ToString();
                return;
            }

            // Blocks on the asynchronous API call through Result; a null result or null model
            // leaves the model-based fields unset.
            var loggerInfo = GeoNetApi.GetLoggerInfo(SerialNumber).Result;
            DeviceType? deviceType = null;
            if (loggerInfo?.Model != null)
            {
                Model = loggerInfo.Model.Trim();
                // Channels are numbered from 1 up to the logger's channel count, e.g. a count of 8
                // gives MinChannel 1 and MaxChannel 8.
                MinChannel = 1;
                MaxChannel = loggerInfo.ChannelCount;
                deviceType = global::GarveVio.Api.MultiChannelReadings.ChannelMaps.MapModelNumberToDeviceType(Model);
                // Both flags are set purely from the trimmed-before model string's prefix.
                IsWiredLogger = loggerInfo?.Model.StartsWith("894") ?? false;
                IsSatelliteLogger = loggerInfo?.Model.StartsWith("895") ?? false;
            }

            // When no model was found, deviceType is still null and the type is mapped from the
            // firmware node type of the configuration instead.
            DeviceType = deviceType == null
                ? global::GarveVio.Api.MultiChannelReadings.ChannelMaps
                    .MapFirmwareNodeTypeToDeviceType(cfg.GetFirmwareNodeType()).ToString()
                : deviceType.ToString();
        }

        /// <summary>
        /// Static counterpart of DeviceTypeAsEnum for a raw string; the parse is case-sensitive,
        /// and an unknown name throws.
        /// </summary>
        public static DeviceType HostDeviceType(string deviceTypeString)
        {
            if (!Enum.TryParse(deviceTypeString, out DeviceType deviceType))
                throw new ApplicationException($"HostDeviceType: unknown device type '{deviceTypeString}'");
            return deviceType;
        }

        public bool IsNetworkSupervisor { get; set; }
        public bool IsWiredLogger { get; set; }
        public bool IsSatelliteLogger { get; set; }

        public Guid HostId { get; set; }
        public Guid? ProjectId { get; set; }
        public Guid NetworkId { get; set; }
        public uint ReadingsAvailable { get; set; }
        public DateTime LastSuccessfullPollTime { get; set; }
        public DateTime LastGoodDataTime { get; set; }


        public string Name { get; set; }
        public string SerialNumber { get; set; }
        public string HostType { get; set; }
        public string HostSubType { get; set; }
        public ushort Version { get; set; }
        public long? StartSliderDate { get; set; }
        public long? EndSliderDate { get; set; }

        public string DeviceType { get; set; }
        public string TemplateName { get; set; }

        public DeviceType DeviceTypeAsEnum()
        {
            if (Enum.TryParse(DeviceType, out DeviceType deviceType))
                return deviceType;
            throw new ApplicationException($"Host '{Name}' has unknown device type '{DeviceType}'");
        }

        /// <summary>
        /// True only when HostType equals the name of the DataLogger member of HostType.
        /// </summary>
        public bool IsLC2() => HostType == Core.SensorNetworks.HostType.DataLogger.ToString();

        public string Model { get; set; }
        public int MinChannel { get; set; }
        public int MaxChannel { get; set; }
        public bool AirplaneMode { get; set; }
        public bool LiveInfoRetrieved { get; set; }

        /// <summary>
        /// Produces three lines (serial number, device type, model), each ending in a newline.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine("SerialNumber = " + SerialNumber);
            sb.AppendLine("DeviceType = " + DeviceType);
            sb.AppendLine("Model = " + Model);
            return sb.ToString();
        }
    }
}
