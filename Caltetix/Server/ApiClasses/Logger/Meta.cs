/*
 * Holds an array of Warning objects read from the warnings key.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class Meta
    {
        [JsonProperty("warnings")]
        public Warning[] Warnings { get; set; }
    }
}
