/*
 * Maps the latest, lts and version firmware strings and prints them on one line; both
 * LoggerProperties and NetworkModule use it.
 */
using System;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class FirmwareDetails
    {
        [JsonProperty("latest")]
        public string Latest { get; set; }

        [JsonProperty("lts")]
        public string Lts { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        public override string ToString()
        {
            return $"Latest: {Latest}, Lts: {Lts}, Version: {Version}{Environment.NewLine}";
        }
    }
}
