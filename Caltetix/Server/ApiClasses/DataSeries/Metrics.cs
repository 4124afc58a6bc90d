/*
 * Models the findMetrics call and its reply. FindMetricsQuery carries a token, a serial id and
 * ObservationFilters. MetricsResponse returns a MetricsResult for a serial id and filters, listing
 * each Metric with its dimension and its Units, each unit with a notation.
 */
using System.Collections.Generic;

namespace Caltetix.Server.ApiClasses.DataSeries
{
    public class MetricsResponse : APIRequestBase
    {
        public MetricsResult result { get; set; }
    }

    public class MetricsResult
    {
        public string serialId { get; set; }

        public ObservationFilters filters { get; set; }

        public List<Metric> metrics { get; set; }

    }

    public class Metric
    {
        public string metric { get; set; }

        public string dimension { get; set; }

        public List<Unit> units { get; set; }
    }

    public class Unit
    { 
        public string unit { get; set; }

        public string notation { get; set; }
    }

    public class FindMetricsQuery : APIRequestBase
    {
        public FindMetricsParams @params { get; set; }

        public FindMetricsQuery()
        {
            this.method = "findMetrics";
            // Both constructors set the same method and the id 43, each on its own because neither
            // chains to the other, so a change to one must be made in both.
            this.id = 43;
            this.@params = new FindMetricsParams();
        }

        public FindMetricsQuery(string apiToken, string serialId, ObservationFilters filter)
        {
            this.method = "findMetrics";
            this.id = 43;
            // filters keeps the caller's ObservationFilters object, not a copy, so later edits to
            // it show up in this query.
            this.@params = new FindMetricsParams()
            {
                apiToken = apiToken,
                serialId = serialId,
                filters = filter,
            };

        }
    }

    public class FindMetricsParams
    {
        public string apiToken { get; set; }

        public string serialId { get; set; }

        public ObservationFilters filters { get; set; }
    }

}
