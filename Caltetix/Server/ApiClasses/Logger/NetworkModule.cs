/*
 * Maps a network module's firmware details, firmware version string, id and model. ToString prints
 * one labelled line each, with "null" when Firmware is absent, and the nested firmware text adds
 * its own newline.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class NetworkModule
    {
        [JsonProperty("firmware")]
        public FirmwareDetails Firmware { get; set; }

        [JsonProperty("firmwareVersion")]
        public string FirmwareVersion { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        public override string ToString()
        {
            return $"Firmware: {Firmware?.ToString() ?? "null" }\n" +
            $"FirmwareVersion: {FirmwareVersion}\n" +
            $"Id: {Id}\n" +
            $"Model: {Model}\n";
        }
    }
}
