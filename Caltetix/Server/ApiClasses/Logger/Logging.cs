/*
 * Maps logging settings (power mode, its description and read interval). Logger configuration
 * replies and configureLogger params both use it, and it prints one setting per line.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class Logging
    {
        [JsonProperty("powerMode")]
        public string PowerMode { get; set; }

        [JsonProperty("powerModeDescription")]
        public string PowerModeDescription { get; set; }

        [JsonProperty("readInterval")]
        public long ReadInterval { get; set; }

        public override string ToString()
        {
            return $"PowerMode: {PowerMode}\n" +
            $"PowerModeDescription: {PowerModeDescription}\n" +
            $"ReadInterval: {ReadInterval}\n";
        }
    }
}
