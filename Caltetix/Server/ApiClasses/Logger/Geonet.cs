/*
 * Maps the geonet configuration block as long numbers plus a remote-registers string. LoggerConfig
 * uses it when reading replies, and configureLogger params use it when sending. ToString prints
 * one "Name: value" line per field.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class Geonet
    {
        [JsonProperty("deploymentMode")]
        public long DeploymentMode { get; set; }

        [JsonProperty("deploymentPeriod")]
        public long DeploymentPeriod { get; set; }

        [JsonProperty("radioOffTime")]
        public long RadioOffTime { get; set; }

        [JsonProperty("radioOnTime")]
        public long RadioOnTime { get; set; }

        [JsonProperty("remoteRegisters")]
        public string RemoteRegisters { get; set; }

        [JsonProperty("utcOffset")]
        public long UtcOffset { get; set; }

        public override string ToString()
        {
            // Each line ends in \n, and LoggerConfig adds "Geonet: " before this text and another
            // \n after it.
            return $"DeploymentMode: {DeploymentMode}\n" +
            $"DeploymentPeriod: {DeploymentPeriod}\n" +
            $"RadioOffTime: {RadioOffTime}\n" +
            $"RadioOnTime: {RadioOnTime}\n" +
            $"RemoteRegisters: {RemoteRegisters}\n" +
            $"UtcOffset: {UtcOffset}\n";
        }
    }
}
