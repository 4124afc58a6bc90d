/*
 * Maps the configuration info name and prints it as "Name: x" followed by a newline.
 */
using System;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class Info
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        public override string ToString()
        {
            return $"Name: {Name}{Environment.NewLine}";
        }
    }
}
