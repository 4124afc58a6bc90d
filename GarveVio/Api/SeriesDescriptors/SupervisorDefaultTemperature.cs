/*
 * Creates a default node temperature sensor record for a sensor host, with zero offset, a
 * multiplier of 1 and a linear gage factor of 1. Its raw-data location comes from ChannelMaps for
 * the host's device type, so a device type missing from that lookup table throws.
 */
using System;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using GarveVio.Api.MultiChannelReadings;

namespace GarveVio.Api.SeriesDescriptors
{
	public class SupervisorDefaultTemperature
	{
		public static GeoNetSensorInfo GetDefaultTemperatureSensorInfo(ISensorHostInfo sensorHost)
		{
			// One new Guid serves as both SensorInfoId and the part after "~" in SensorKey, which
			// keeps the two linked; each call makes a different one.
			Guid sensorInfoID = Guid.NewGuid();
			return new GeoNetSensorInfo
			{
				Name = "NodeSensor",
				SerialNumber = sensorHost.SerialNumber,
				ParentHostId = sensorHost.HostId,
				SensorInfoId = sensorInfoID,
				Description = String.Empty,
				InputUnits = Units.Count,
				OutputUnits = Units.Count,
				IsDefaultNodeSensor = true,
				SeriesDescript = new SeriesDisplayDescription
				{
					DisplayName = "NodeTemp",
					Id = Calculation.NodeTemp,
					SensorKey = sensorHost.HostId + "~" + sensorInfoID,
					Units = Units.Count,
					DisplayDecimalPlaces = 0
				},
				MappingRawDataLocation = ChannelMaps.GetDataLocation(sensorHost.DeviceType, ChannelMaps.NodeTempSensorName),
				Offset = 0.0,
				Multiplier = 1.0,
				ThermalZeroEnabled = false,
				ThermalFactor = 0.0,
				ZeroTemperature = 0.0,
				LinearEnabled = true,
				LinearGageFactor = 1,
				ZeroReading = 0,
				PolynomialEnabled = false,
				PolynomialA = 0.0,
				PolynomialB = 1.0,
				PolynomialC = 0.0,
				Timestamp = DateTime.UtcNow
			};
		}
	}
}
