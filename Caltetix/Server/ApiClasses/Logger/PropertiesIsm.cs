/*
 * Maps the enabled and lorawan JSON keys onto Pascal-case properties.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class PropertiesIsm
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("lorawan")]
        public Lorawan Lorawan { get; set; }
    }
}
