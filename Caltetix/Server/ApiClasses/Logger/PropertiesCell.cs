/*
 * Holds the same cell fields as CellProperties, but the activation date is a DateTimeOffset, so
 * the offset in the JSON is kept.
 */
using System;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class PropertiesCell
    {
        [JsonProperty("activatedDate")]
        public DateTimeOffset ActivatedDate { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("imei")]
        public string Imei { get; set; }
    }
}
