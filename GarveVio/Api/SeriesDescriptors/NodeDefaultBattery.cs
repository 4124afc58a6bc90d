/*
 * Builds default node-level sensor records for a host's main and auxiliary battery channels. Each
 * call creates a fresh sensor id and links the record to the host by serial number and host id. It
 * then attaches an inline series description and looks up the raw data location from the host's
 * device type and the calculation's enum name. Calibration fields get fixed defaults: zero offset,
 * zero reading and zero temperature, a multiplier and gage factor of one, linear correction on,
 * and thermal and polynomial correction off.
 */
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using System;

namespace GarveVio.Api.SeriesDescriptors
{
    public class NodeDefaultBattery
    {
        public static GeoNetSensorInfo GetDefaultBatterySensorInfo(ISensorHostInfo sensorHost)
        {
            // The id is generated once, so SensorInfoId and the tail of SensorKey match; for
            // example, host id H and new id G give the key "H~G". Repeated calls for one host
            // yield distinct records.
            var sensorInfoId = Guid.NewGuid();

            // The channel map is looked up by the enum's name text "Battery", so renaming
            // Calculation.Battery changes the lookup; Timestamp records the creation time in UTC.
            return new GeoNetSensorInfo()
            {
                Name = "NodeSensor",
                SerialNumber = sensorHost.SerialNumber,
                ParentHostId = sensorHost.HostId,
                SensorInfoId = sensorInfoId,
                Description = string.Empty,
                InputUnits = Units.V,
                OutputUnits = Units.V,
                IsDefaultNodeSensor = true,
                SeriesDescript = new SeriesDisplayDescription()
                {
                    DisplayName = "Battery",
                    Id = Calculation.Battery,
                    SensorKey = sensorHost.HostId.ToString() + "~" + sensorInfoId.ToString(),
                    Units = Units.V,
                    DisplayDecimalPlaces = 3
                },
                MappingRawDataLocation = MultiChannelReadings.ChannelMaps.GetDataLocation(sensorHost.DeviceType, Calculation.Battery.ToString()),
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

        /// <summary>
        /// This matches the battery builder except for the names, the AuxBat id and lookup, and
        /// series units of mV, while the input and output units stay V.
        /// </summary>
        public static GeoNetSensorInfo GetDefaultAuxilleryBatterySensorInfo(ISensorHostInfo sensorHost)
        {
            var sensorInfoId = Guid.NewGuid();

            return new GeoNetSensorInfo()
            {
                Name = "NodeSensor",
                SerialNumber = sensorHost.SerialNumber,
                ParentHostId = sensorHost.HostId,
                SensorInfoId = sensorInfoId,
                Description = string.Empty,
                InputUnits = Units.V,
                OutputUnits = Units.V,
                IsDefaultNodeSensor = true,
                SeriesDescript = new SeriesDisplayDescription()
                {
                    DisplayName = "AuxBat",
                    Id = Calculation.AuxBat,
                    SensorKey = sensorHost.HostId.ToString() + "~" + sensorInfoId.ToString(),
                    Units = Units.mV,
                    DisplayDecimalPlaces = 3
                },
                MappingRawDataLocation = MultiChannelReadings.ChannelMaps.GetDataLocation(sensorHost.DeviceType, Calculation.AuxBat.ToString()),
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
