/*
 * Data shapes for project chart dashboards: ChartInfo describes one chart on a node and turns its
 * stored type string into a display label, and ProjectChartDashboard groups chart entries under a
 * project. Chart types are kept as lowercase string constants rather than an enum, so TypeDisplay
 * matches the stored text exactly.
 */
namespace Agent.GeoNet.General
{
    using System;
    using System.Collections.Generic;

    using global::GarveVio.Api;

    /// <summary>
    /// NodeId is the host a chart belongs to; DeleteHost uses it to find a host's charts.
    /// </summary>
    public class ChartInfo
    {
        /// <summary>
        /// These strings are the stored ChartType values that TypeDisplay recognises.
        /// </summary>
        public const string chartTypeSeries = "series";
        public const string chartTypeCumulativeDisplacementSeries = "memscumulativedisplacementseries";
        public const string chartTypeMemsDisplacementIncremental = "memsdisplacementincremental";
        public const string chartTypeMemsDisplacementCumulative = "memsdisplacement";
        public const string chartTypeMemsDeviationIncremental = "memsdeviationincremental";
        public const string chartTypeMemsDeviationCumulative = "memsdeviationcumulative";
        
        public ChartInfo()
        {

        }

        public Guid Id { get; set; }
        public Guid NodeId { get; set; }
        public uint Chart { get; set; }
        public string ChartName { get; set; }
        public string ChartType { get; set; }
        public string MemsAxis { get; set; }
        public bool Visible { get; set; }

        /// <summary>
        /// The switch compares strings exactly and case-sensitively, so "Series" or a null
        /// ChartType falls through to "unknown".
        /// </summary>
        public string TypeDisplay
        {
            get
            {
                switch (ChartType)
                {
                    case chartTypeSeries:
                        return "time series";
                    case chartTypeCumulativeDisplacementSeries:
                        return "Profile (cumulative time series)";
                    case chartTypeMemsDisplacementIncremental:
                        return "MEMS displacement (incremental)";
                    case chartTypeMemsDisplacementCumulative:
                        return "MEMS displacement (cumulative)";
                    case chartTypeMemsDeviationIncremental:
                        return "MEMS deviation (incremental)";
                    case chartTypeMemsDeviationCumulative:
                        return "MEMS deviation (cumulative)";
                    default:
                        return "unknown";
                }
            }
        }
    }

    public class ProjectChartDashboard
    {
        public ProjectChartDashboard()
        {

        }
        public Guid Id { get; set; }
        public Guid ProjectId { get; set; }
        public string Name { get; set; }   

        /// <summary>
        /// The constructor does not create this list, so it stays null until a caller assigns it.
        /// </summary>
        public List<ChartInfo> chartList { get; set; }
    }

}
