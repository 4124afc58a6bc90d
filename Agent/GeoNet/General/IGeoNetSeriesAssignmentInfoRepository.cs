/*
 * Declares the storage contract for series assignment infos, assignments, assignment charts and
 * charts. It covers reads by node, sensor or chart, deletions at several scopes, upserts, and a
 * bulk start-date update keyed by host id.
 */
using System;
using System.Collections.Generic;
using GarveVio.Api;

namespace Agent.GeoNet.General {
    public interface IGeoNetSeriesAssignmentInfoRepository {
        

        int GetVersion();

        IGeoNetSeriesAssignmentInfo[] GetAllSeriesAssignmentInfos();

        IGeoNetSeriesAssignmentInfo[] GetNodeSeriesAssignmentInfos(Guid nodeId);

        IGeoNetSeriesAssignmentInfo[] GetSensorSeriesAssignmentInfos(Guid sensorId);
        List<Assignment> GetAllAssignments();
        /// <summary>
        /// Unlike the Guid-keyed sensor lookups here, this takes the sensor id as a string.
        /// </summary>
        Assignment GetAssignment(string sensorId);
        List<AssignmentChart> GetAllAssignmentCharts(Guid? chartId = null);
        List<ChartInfo> GetAllCharts();


        void DeleteNodeAssignments(Guid nodeId);

        void DeleteAssignment(int assignmentId);

        void DeleteAssignmentChart(Guid assignmentChartId);

        void DeleteAllAssignmentsForChart(Guid chartId);

        void DeleteChart(Guid chartId);

        void DeleteEmptyCharts(Guid nodeId);

        void UpsertSeriesAssignmentInfo(IGeoNetSeriesAssignmentInfo seriesAssignmentInfo);

        /// <summary>
        /// Returns an int, which is the same type DeleteAssignment takes as an assignment id.
        /// </summary>
        int UpsertAssignment(Assignment assignment);

        void UpsertAssignmentChart(AssignmentChart assignmentChart);

        void UpsertChart(ChartInfo chart);
        List<GeoNetSeriesAssignmentInfo> GetAssignmentsForSensor(Guid sensorId);
        void UpdateAllStartDatesByHostId(Guid hostId, DateTime time);
    }
}
