/*
 * Maps the cell configuration's "state" string, and ToString returns that state followed by a
 * newline.
 */
using System;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class ConfigurationCell
    {
        [JsonProperty("state")]
        public string State { get; set; }

        public override string ToString()
        {
            return $"{State}{Environment.NewLine}";
        }
    }
}
