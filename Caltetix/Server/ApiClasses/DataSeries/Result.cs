/*
 * Holds a data series reply: DataSeriesResponse wraps an ObservationResult, which carries one page
 * of Observation values and names its channels through ObservationFilters. The same filters type
 * is used in requests, so its null fields are dropped from outgoing JSON. There are two labels:
 * ToString puts the logger first, and LocationString puts the sensor first.
 */
using System;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Globalization;

namespace Caltetix.Server.ApiClasses.DataSeries
{
    public class DataSeriesResponse : APIRequestBase
    {
        public ObservationResult result { get; set; }

        public override string ToString()
        {
            // Returns empty rather than throwing when the reply has no filters; result itself
            // still has to be set.
            if (result.filters == null) return string.Empty;

            // Logger 12 and sensor 4 give L012-S04, followed by the base text.
            return string.Format(  CultureInfo.InvariantCulture,
                                     "L{0:D3}-S{1:D2}, {2}",
                                     result.filters.loggerChannel,
                                     result.filters.sensorChannel,
                                     base.ToString());
        }
    }

    public class ObservationResult
    {
        public string serialId { get; set; }

        public ObservationFilters filters { get; set; }

        public List<string> units { get; set; }

        public int page { get; set; }

        public int pageSize { get; set; }

        public int totalPages { get; set; }

        public List<Observation> observations { get; set; }

        public int format { get; set; }

        /// <summary>
        /// JsonIgnore keeps this computed label out of serialization. Missing channels print as
        /// zero, so sensor 4 with no logger gives S04-L000. filters itself must be set.
        /// </summary>
        [JsonIgnore]
        public string LocationString 
        { 
            get 
            { 
                return string.Format
                    (
                    CultureInfo.InvariantCulture,
                    "S{0:D2}-L{1:D3}", 
                    filters.sensorChannel.GetValueOrDefault(),
                    filters.loggerChannel.GetValueOrDefault());
            }
        }
        
    }

    public class ObservationFilters
    {
        /// <summary>
        /// Unset fields are omitted from JSON, so a filter sends only the channels and flag it
        /// actually has.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? sensorChannel { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? loggerChannel { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? diagnostic { get; set; }
    }

    public class Observation
    {
        public DateTime time { get; set; }

        public string metric { get; set; }

        public double value { get; set; }
    }

}
