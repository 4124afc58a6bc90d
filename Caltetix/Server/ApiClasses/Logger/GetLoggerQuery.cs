/*
 * Builds the "getLogger" request, whose params carry the API token and the serial id; both are
 * serialized even when null.
 */
using Caltetix.Server.ApiClasses.Sensor;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class GetLoggerParams
    {
        public string apiToken { get; set; }
        public string serialId { get; set; }
    }

    public class GetLoggerQuery : APIRequestBase
    {
        public GetLoggerQuery(string token, string identifier)
        {
            method = "getLogger";
            @params = new GetLoggerParams()
            {
                apiToken = token,
                serialId = identifier
            };
        }

        public GetLoggerParams @params { get; set; }
    }
}
