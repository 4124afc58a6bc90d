/*
 * Maps a logger's configuration (cell, geonet, info, ISM and logging blocks) and prints each block
 * under its label.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class LoggerConfig
    {
        [JsonProperty("cell")]
        public ConfigurationCell Cell { get; set; }

        [JsonProperty("geonet")]
        public Geonet Geonet { get; set; }

        [JsonProperty("info")]
        public Info Info { get; set; }

        [JsonProperty("ism")]
        public ConfigurationIsm Ism { get; set; }

        [JsonProperty("logging")]
        public Logging Logging { get; set; }

        public override string ToString()
        {
            // Absent blocks print "null". The nested ToString texts already end in a newline, so a
            // cell with state "on" prints "Cell: on" followed by an empty line.
            return $"Cell: {Cell?.ToString() ?? "null" }\n" +
                $"Geonet: {Geonet?.ToString() ?? "null" }\n" +
                $"Info: {Info?.ToString() ?? "null" }\n" +
                $"Ism: {Ism?.ToString() ?? "null" }\n" +
                $"Logging: {Logging?.ToString() ?? "null" }\n";
        }

    }
}
