/*
 * Models the findDataSeries call. FindDataSeriesQuery starts with an empty FindDataSeriesParams
 * for the caller to fill. FindDataSeriesResponse returns a list of DataSeriesResult entries, each
 * a serial id with its filters.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Caltetix.Server.ApiClasses.DataSeries
{
    public class FindDataSeriesParams
    {
        public string apiToken { get; set; }

        public string serialId { get; set; }

        public ObservationFilters filters { get; set; }
    }

    public class FindDataSeriesQuery : APIRequestBase
    {
        public FindDataSeriesParams @params { get; set; }

        public FindDataSeriesQuery()
        {
            this.method = "findDataSeries";
            // Created here so callers can set apiToken, serialId and filters straight away,
            // without a null check.
            this.@params = new FindDataSeriesParams();
        }
    }

    public class FindDataSeriesResponse : APIMessageBase
    {
        [JsonProperty("result")]
        
        public List<DataSeriesResult> result { get; set; }
    }

    public class DataSeriesResult
    {
        [JsonProperty("serialId")]
        public string serialId { get; set; }

        [JsonProperty("filters")]
        public ObservationFilters filters { get; set; }
    }


}
