/*
 * Shapes the params of a logger search: paging, list filters, property filters and a sort field.
 * Each member except apiToken is left out of the JSON when null, so only the criteria that were
 * set are sent.
 */
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class FindLoggersParams
    {
        public FindLoggersParams()
        {
            // Properties starts as an empty filter, so it serializes as {} unless it is set back
            // to null; Gateway and NodeTypes inside it are omitted while null.
            Properties = new LoggerPropertyFilter();
        }

        public string apiToken { get; set; }
        [JsonProperty("page", NullValueHandling = NullValueHandling.Ignore)]
        public int? Page { get; set; }

        [JsonProperty("pageSize", NullValueHandling = NullValueHandling.Ignore)]
        public int? PageSize { get; set; }

        [JsonProperty("filters", NullValueHandling = NullValueHandling.Ignore)]
        public LoggerFilters Filters { get; set; }

        [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)]
        public LoggerPropertyFilter Properties { get; set; }

        [JsonProperty("sortField", NullValueHandling = NullValueHandling.Ignore)]
        public string SortField { get; set; }
    }

    /// <summary>
    /// A null list is omitted, while an empty list is still sent as [].
    /// </summary>
    public class LoggerFilters
    {
        [JsonProperty("dataTypes", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> DataTypes { get; set; }

        [JsonProperty("wanTypes", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> WanTypes { get; set; }
    }

    public class LoggerPropertyFilter
    {
        [JsonProperty("gateway", NullValueHandling = NullValueHandling.Ignore)]
        public string Gateway { get; set; }

        /// <summary>
        /// Should be used only for logger
        /// </summary>
        [JsonProperty("nodeTypes", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> NodeTypes { get; set; }

    }
}
