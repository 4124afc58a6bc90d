/*
 * Holds the single deui string read from the lorawan block.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class Lorawan
    {
        [JsonProperty("deui")]
        public string Deui { get; set; }
    }
}
