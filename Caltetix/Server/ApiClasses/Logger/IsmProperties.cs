/*
 * Maps ISM status from logger properties as an enabled flag and a nested Lorawan block.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class IsmProperties
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("lorawan")]
        public Lorawan Lorawan { get; set; }
    }
}
