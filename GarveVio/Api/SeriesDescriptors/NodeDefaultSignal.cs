/*
 * Builds the default signal-strength sensor record for a host, using percent for input, output and
 * series units, with zero display decimals. Like the battery builders, it keys the series by host
 * id, a '~' and a new sensor id, and resolves the raw data location from the device type and the
 * SignalStrength name.
 */
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using System;

namespace GarveVio.Api.SeriesDescriptors
{
    public class NodeDefaultSignal
    {
        public static GeoNetSensorInfo GetDefaultSignalSensorInfo(ISensorHostInfo sensorHost)
        {
            // One id serves as both SensorInfoId and the SensorKey suffix, so each call produces a
            // new record whose key and id agree.
            var sensorInfoId = Guid.NewGuid();

            // The calibration defaults are the same as in the battery builders: zero offset, unit
            // multiplier and gage factor, linear correction on.
            return new GeoNetSensorInfo()
            {
                Name = "NodeSensor",
                SerialNumber = sensorHost.SerialNumber,
                ParentHostId = sensorHost.HostId,
                SensorInfoId = sensorInfoId,
                Description = string.Empty,
                InputUnits = Units.Percent,
                OutputUnits = Units.Percent,
                IsDefaultNodeSensor = true,
                SeriesDescript = new SeriesDisplayDescription()
                {
                    DisplayName = "SignalStrength",
                    Id = Calculation.SignalStrength,
                    SensorKey = sensorHost.HostId.ToString() + "~" + sensorInfoId.ToString(),
                    Units = Units.Percent,
                    DisplayDecimalPlaces = 0
                },
                MappingRawDataLocation = MultiChannelReadings.ChannelMaps.GetDataLocation(sensorHost.DeviceType, Calculation.SignalStrength.ToString()),
                Offset = 0.0,
                Multiplier = 1.0,
                ThermalZeroEnabled = false,
                ThermalFactor = 0.0,
                ZeroTemperature = 0.0,
                LinearEnabled = true,
                LinearGageFactor = 1.0,
                ZeroReading = 0.0,
                PolynomialEnabled = false,
                PolynomialA = 0.0,
                PolynomialB = 1.0,
                PolynomialC = 0.0,
                Timestamp = DateTime.UtcNow
            };
        }
    }
}
