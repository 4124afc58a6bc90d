/*
 * Creates the default sensor set for a newly added host from its device's channel map. For each
 * raw data location in that map it builds a default sensor with no gage type and no thermistor
 * type, assigns a channel number and line color, and saves the sensor, a host assignment and an
 * export entry. Display order starts at 1 and goes up by one per sensor, so export entries keep
 * the channel-map order. The saved sensors are returned in the same order.
 */
using System;
using System.Collections.Generic;
using Agent.Core.SensorNetworks;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Api.SeriesDescriptors;
using Agent.GeoNet.General;
using static Agent.GeoNet.LC4.SensorMappings;

namespace Agent.GeoNet.LC2
{
    public static class SensorCreator
    {
        public static List<GeoNetSensorInfo> CreateDefaultSensors(
            ISensorHostInfo host,
            IGeonetSensorInfoRepository sensorRepository,
            IGeoNetSeriesAssignmentInfoRepository assignmentRepository
            )
        {
            string[] defaultLineColor = {"#000000", "#980000", "#0000ff", "#9900ff", "#ff9900",
                             "#339601", "#ff0000", "#7f6000", "#3d85c6", "#666666"};
            var sensorList = new List<GeoNetSensorInfo>();

            // The order of this map sets each sensor's display order and color.
            List<RawDataLocation> sorted = ChannelMaps.GetDeviceMap(GeoNetSensorHostInfo.HostDeviceType(host.DeviceType));
            int displayOrder = 1;

            foreach (var p in sorted)
            {
                var sensor = GeoNetSensorInfo.GetDefaultSensorInfo(host, p);
                if (sensor.MappingRawDataLocation.IsNodeTemp())
                {
                    sensor.Name = sensor.SeriesDescript.DisplayName = "Logger Temp";
                }

                // PartialIndex is zero-based while LC channel numbers start at 1, so index 0
                // becomes channel 1.
                sensor.LCChannelNumber = (int)p.PartialIndex + 1;
                sensor.LCSensorType = NoSensor;
                sensor.LCThermistorType = NoThermistor; // not a thermistor

                // create line color scheme corresponding to the Agent saved charts.
                sensor.SeriesDescript.ColorCode = defaultLineColor[displayOrder % defaultLineColor.Length];
                sensorRepository.UpsertSensorInfo(sensor);
                sensorList.Add(sensor);

                var assignment = new Assignment(sensor.SensorInfoId, host.HostId);
                assignmentRepository.UpsertAssignment(assignment);

                // The post-increment gives this export the current display order and then moves
                // the counter on for the next sensor.
                SensorExport sensorExport = new SensorExport(
                    System.Guid.NewGuid(),
                    sensor.SensorInfoId,
                    host.HostId,
                    System.Guid.Empty,
                    displayOrder++);
                sensorRepository.UpsertSensorExport(sensorExport);
            }
            return sensorList;
        }
    }
}
