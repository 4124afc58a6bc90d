/*
 * Chart point data: one ChartLineDataDto per assignment line, holding nullable-value point arrays
 * and faults. For MEMS charts, it holds per-time lists of elevation and deflection by sensor, plus
 * faults grouped by elevation.
 */
using System.Collections.Generic;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class ChartLineDataDto
    {
        public ChartLineDataDto()
        {
            // Both lists start empty, so callers can add to them without null checks.
            Points = new List<double?[]>();
            Alerts = new List<FaultDto>();
        }

        public int AssignmentId { get; set; }
        public List<double?[]> Points { get; set; }
        public List<FaultDto> Alerts { get; set; }
    }

    public class PointAndSensor
    {
        public double Elevation { get; set; }
        public double Deflection { get; set; }
        public System.Guid SensorId { get; set; }
    }

    public class MemsLineDataDto
    {
        public MemsLineDataDto()
        {
            Points = new List<PointAndSensor>();
        }

        public System.DateTime SensorTime { get; set; }
        public List<PointAndSensor> Points { get; set; }
    }

    public class MemsElevationFaultsDto
    {
        public double Elevation { get; set; }
        public List<FaultDto> Faults { get; set; }
    }
}
