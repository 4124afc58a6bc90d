/*
 * Builds the "findLoggers" request. Each constructor chains to the parameterless one for the
 * method name, then leaves params null, creates params with only a token, or takes caller-built
 * params.
 */
using Caltetix.Server.ApiClasses.Sensor;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class FindLoggersQuery : APIRequestBase
    {
        public FindLoggersParams @params { get; set; }

        public FindLoggersQuery()
        {
            method = "findLoggers";
        }

        public FindLoggersQuery(string token)
            :this()
        {
            @params = new FindLoggersParams()
            {
                apiToken = token
            };      
        }

        public FindLoggersQuery(FindLoggersParams parameters) : this()
        {
            @params = parameters;
        }
    }
}
