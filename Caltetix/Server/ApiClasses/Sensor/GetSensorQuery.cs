/*
 * Builds the "getSensor" request from a token and a serial id; a null serial id is left out of the
 * JSON, while apiToken is written even when null.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Sensor
{
    public class GetSensorQuery : APIRequestBase
    {
        public GetSensorParams @params { get; set; }

        public GetSensorQuery(string token, string serialId)
        {
            method = "getSensor";
            @params = new GetSensorParams()
            {
                apiToken = token,
                serialId = serialId
            };
        }
    }

    public class GetSensorParams
    {
        public string apiToken { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string serialId { get; set; }
    }
}
