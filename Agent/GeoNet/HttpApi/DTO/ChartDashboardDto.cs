/*
 * Maps a ProjectChartDashboard to and from a transfer shape holding the id, project id, name and
 * chart list.
 */
using System;
using System.Collections.Generic;
using Agent.GeoNet.General;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class ChartDashboardDto
    {
        public ChartDashboardDto()
        {
        }

        public ChartDashboardDto( ProjectChartDashboard dashboard )
        {
            Id = dashboard.Id;
            ProjectId = dashboard.ProjectId;
            Name = dashboard.Name;
            // The list reference is shared rather than copied, both here and in
            // ToProjectChartDashboard, so edits made to the list through one object show in the
            // other.
            chartList = dashboard.chartList;
        }

        public ProjectChartDashboard ToProjectChartDashboard()
        {
            return new ProjectChartDashboard {
                                                                Id = Id,
                                                                ProjectId = ProjectId,
                                                                Name = Name,
                                                                chartList = chartList
                                                    };
        }

        public Guid Id { get; set; }
        public Guid ProjectId { get; set; }
        public string Name { get; set; }
        public List<ChartInfo> chartList { get; set; }
    }
}
