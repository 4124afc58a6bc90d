/*
 * Describes a device type's raw-data channel layout and feature flags for the API, taking the
 * locations from ChannelMaps.
 */
using Agent.Core.SensorNetworks;
using GarveVio.Api.MultiChannelReadings;

namespace Agent.GeoNet.HttpApi.DTO
{
	public class RawDataLocationMappingsDto
	{
		public RawDataLocationMappingsDto()
		{
		}

		/// <summary>
		/// deviceTypeName stays "Unknown" unless a lookup table knows the type. When both the
		/// GeoNet and LC2 tables contain it, the LC2 name wins because it is assigned second, but
		/// isGeoNet is still true.
		/// </summary>
		public RawDataLocationMappingsDto(DeviceType type)
		{
			deviceType = type.ToString();
			if (ChannelMaps.GeoNetDeviceTypeNames.ContainsKey(type))
			{
				deviceTypeName = ChannelMaps.GeoNetDeviceTypeNames[type];
				isGeoNet = true;
			}

			if (GK_LC_Lib.LC2DeviceTypeInfo.LC2DeviceTypeToTypeInfo.ContainsKey(type))
			{
				deviceTypeName = GK_LC_Lib.LC2DeviceTypeInfo.LC2DeviceTypeToTypeInfo[type].Name;
			}
			locations = ChannelMaps.GetDeviceMap(type).ToArray();
			// Template and Unknown are reported as supervisors; each other flag is true only for
			// the types listed on its line.
			isSupervisor = type == DeviceType.Template || type == DeviceType.Unknown;
			isMems = type == DeviceType.Vw4400 || type == DeviceType.AtXlr;
			isTiltTwoAxes = type == DeviceType.Tilt2Dof;
			isAddressableThermistor = type == DeviceType.Vw4500 || type == DeviceType.AtVl100;

		}
		public string deviceType { get; set; }
		public string deviceTypeName { get; set; } = "Unknown";

		public RawDataLocation[] locations;
		public bool isSupervisor;
		public bool isMems;
		public bool isTiltTwoAxes;
		public bool isAddressableThermistor;
		public bool isGeoNet;
	}
}
