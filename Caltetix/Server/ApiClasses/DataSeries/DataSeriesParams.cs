/*
 * Holds the parameters of a data series query. DataSeriesQuery sends them as @params, and its
 * filters object picks the logger and sensor channels that the query's ToString labels.
 */
using System.Collections.Generic;

namespace Caltetix.Server.ApiClasses.DataSeries
{
    public class DataSeriesParams
    {
        public string apiToken { get; set; }

        public string serialId { get; set; }

        public ObservationFilters filters { get; set; }

		public List<string> metrics { get; set; }

        public List<string> units { get; set; }

        public int page { get; set; }

        public int pageSize { get; set; }

        public int format { get; set; }

        public string startTime { get; set; }

        public string endTime { get; set; }
   }
}
