/*
 * Holds the gateway flag; ToString ends in a newline so that several results stack as separate
 * lines.
 */
using System;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class Star
    {
        [JsonProperty("gateway")]
        public bool Gateway { get; set; }

        public override string ToString()
        {
            return $"Gateway: {Gateway}" + Environment.NewLine;
        }
    }
}
