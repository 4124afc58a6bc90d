/*
 * Maps a warning's code, message and data. Data is typed as object, so any JSON value there
 * deserializes without a fixed shape.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class Warning
    {
        [JsonProperty("code")]
        public Code Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public object Data { get; set; }

    }
}
