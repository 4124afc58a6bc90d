/*
 * Pairs an Assignment with its sensor's DTO; ChartWithSensorsDto searches lists of these by
 * assignment id.
 */
using Agent.GeoNet.General;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class AssignmentSensorDto
    {
        public Assignment Assignment { get; set; }
        public SensorInfoDto Sensor { get; set; }
    }
}
