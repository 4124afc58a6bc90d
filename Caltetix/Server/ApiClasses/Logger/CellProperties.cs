/*
 * Holds cell modem status read from camelCase keys: the activation date, the active and enabled
 * flags, and the IMEI string.
 */
using System;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class CellProperties
    {
        [JsonProperty("activatedDate")]
        public DateTime ActivatedDate { get; set; }

        [JsonProperty("active")]
        public bool Active { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("imei")]
        public string Imei { get; set; }
    }
}
