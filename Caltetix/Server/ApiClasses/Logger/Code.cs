/*
 * Wraps one long number read from the JSON "value" key.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class Code
    {
        [JsonProperty("value")]
        public long Value { get; set; }
    }
}
