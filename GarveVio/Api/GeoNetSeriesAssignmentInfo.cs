/*
 * Plain data for assigning a sensor to a node and chart over a time span.
 */
using System;

namespace GarveVio.Api
{
    public class GeoNetSeriesAssignmentInfo : IGeoNetSeriesAssignmentInfo
    {
        public int Id { get; set; }
        public bool CurrentlyAttached { get; set; }
        public Guid SensorId { get; set; }
        public Guid NodeId { get; set; }
        public String SensorKey { get; set; }
        public uint Chart { get; set; }
        public DateTime StartDate { get; set; }
        /// <summary>
        /// DateTime.MinValue marks an open-ended assignment in GeoNetConverter.
        /// </summary>
        public DateTime EndDate { get; set; }
        public string ChartName { get; set; }
    }
}
