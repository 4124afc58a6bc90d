/*
 * Transfer shape for a series assignment that ties a sensor to a node and a chart. It is built
 * either from a sensor id alone or by copying every field of an IGeoNetSeriesAssignmentInfo.
 * NodeId carries a Required annotation for model validation.
 */
using System;
using System.ComponentModel.DataAnnotations;
using GarveVio.Api;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class AssignmentInfoDto
    {
        
        public AssignmentInfoDto()
        {
        }

        /// <summary>
        /// Only SensorId is set, so id stays null and NodeId stays Guid.Empty until a caller fills
        /// them.
        /// </summary>
        public AssignmentInfoDto(Guid sensorInfoId)
        {
            SensorId = sensorInfoId;
        }

        public AssignmentInfoDto(IGeoNetSeriesAssignmentInfo info)
        {
            id = info.Id;
            NodeId = info.NodeId;
            SensorId = info.SensorId;
            CurrentlyAttached = info.CurrentlyAttached;
            SensorKey = info.SensorKey;
            Chart = info.Chart;
            EndDate = info.EndDate;
            StartDate = info.StartDate;
            ChartName = info.ChartName;
        }

        #region Properties

        public int? id { get; set; }
        public bool CurrentlyAttached { get; set; }
        public Guid SensorId { get; set; }
        [Required]
        public Guid NodeId { get; set; }
        public string SensorKey { get; set; }
        public uint Chart { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string ChartName { get; set; }
        #endregion

    }
}
