/*
 * Maps the ISM configuration block, with an enabled flag, a mode string and a nested Star object,
 * and prints them on one line.
 */
using System;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class ConfigurationIsm
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("mode")]
        public string Mode { get; set; }

        [JsonProperty("star")]
        public Star Star { get; set; }

        public override string ToString()
        {
            // Star may be absent, so it prints "null" instead of throwing.
            return $"Enabled: {Enabled}, " +
                $"Mode: {Mode}, Star: {Star?.ToString() ?? "null" }" +
                $"{Environment.NewLine}";
        }
    }
}
