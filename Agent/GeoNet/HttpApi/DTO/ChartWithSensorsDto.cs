/*
 * A chart with its assignment/sensor pairs, plus a lookup from an assignment id to the matching
 * sensor's info.
 */
using System.Collections.Generic;
using System.Linq;
using GarveVio.Api;
using Agent.GeoNet.General;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class ChartWithSensorsDto
    {
        public ChartInfo Chart { get; set; }
        public List<AssignmentSensorDto> AssignmentSensors { get; set; }

        public IGeoNetSensorInfo GetSensorByAssignmentId(int assignmentId)
        {
            // Takes the first pair whose Assignment.Id matches; when none matches, the method
            // returns null instead of throwing.
            var sensor = AssignmentSensors.Where(a => a.Assignment.Id == assignmentId).Select(a => a.Sensor).FirstOrDefault();
            return sensor == null ? null : sensor.ToSensorInfo();
        }
    }
}
