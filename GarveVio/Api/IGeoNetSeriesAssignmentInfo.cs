/*
 * Links a sensor to a node and a numbered chart over a start-to-end date range, and records
 * whether the sensor is still attached.
 */
using System;

namespace GarveVio.Api
{
    public interface IGeoNetSeriesAssignmentInfo
    {
        int Id { get; set; }
        bool CurrentlyAttached { get; set; }
        Guid SensorId { get; set; }
        Guid NodeId { get; set; }
        string SensorKey { get; set; }
        uint Chart { get; set; }
        DateTime StartDate { get; set; }
        DateTime EndDate { get; set; }
        string ChartName { get; set; }
    }
}
