/*
 * Maps a findLoggers reply whose result is one page of device id strings, together with the page
 * number, the page size and the total page count.
 */
using System.Collections.Generic;

namespace Caltetix.Server.ApiClasses.Logger
{
	using Newtonsoft.Json;

    /// <summary>
    /// It derives from APIRequestBase, so a method field in the reply is also read.
    /// </summary>
    public class FindLoggersResponse : APIRequestBase
    {
        [JsonProperty("result")]
        public FindLoggerResults Result { get; set; }
    }

    /// <summary>
    /// Implements a result data set for a logger search.
    /// </summary>
    public class FindLoggerResults
    {
        [JsonProperty("deviceIds")]
        public List<string> DeviceIds { get; set; }

        [JsonProperty("page")]
        public int Page { get; set; }

        [JsonProperty("pageSize")]
        public int PageSize { get; set; }

        [JsonProperty("totalPages")]
        public int TotalPages { get; set; }
    }
}
