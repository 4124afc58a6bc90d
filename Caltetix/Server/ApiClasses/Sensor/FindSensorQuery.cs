/*
 * Builds the "findSensors" request from a logger id and channel. The constructor nests them inside
 * params.configuration.location, and members marked Ignore drop out when null, so unset criteria
 * are not sent.
 */
using System.Runtime.Remoting;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Sensor
{
    public class FindSensorQuery : APIRequestBase
    {
        public FindSensorsParams @params { get; set; }

        public FindSensorQuery(string apiToken, string loggerId, int loggerChannel)
        {
            method = "findSensors";
            @params = new FindSensorsParams();
            @params.apiToken = apiToken;
            // Both nested levels must exist before the assignments below; properties stays null
            // and is omitted, giving params like {apiToken,
            // configuration:{location:{loggerId:"L1",loggerChannel:2}}}.
            @params.configuration = new Configuration { location = new Location() };
            @params.configuration.location.loggerChannel = loggerChannel;
            @params.configuration.location.loggerId = loggerId;
        }     
    }

    public class FindSensorsParams
    {
        public string apiToken { get; set; }


        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Configuration configuration { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public Properties properties { get; set; }
    }

    public class Configuration
    {
        public Location location { get; set; }
    }

    public class Location
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string loggerId { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? loggerChannel { get; set; }
    }

        public class Properties
        {
            public string sensorType { get; set; }
        }
}
