/*
 * Maps the latest, lts and version firmware strings, like FirmwareDetails but with no ToString
 * override.
 */
using System;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class Firmware
    {
        [JsonProperty("latest")]
        public string Latest { get; set; }

        [JsonProperty("lts")]
        public string Lts { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
