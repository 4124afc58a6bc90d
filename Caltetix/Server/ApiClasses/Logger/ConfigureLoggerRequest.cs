/*
 * Builds the "configureLogger" request: the constructor stores the token and serial id in a params
 * object, and the logging and geonet sections stay null until assigned. The uint overload turns a
 * numeric id into its decimal text, so 1234u becomes "1234".
 */
using Caltetix.Server.ApiClasses.Sensor;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class ConfigureLoggerParams
    {
        /// <summary>Constructor for string serial id</summary>
        public ConfigureLoggerParams(string token, string identifier)
        {
            this.apiToken = token;
            this.serialId = identifier;
        }

        /// <summary>Constructuor for unit id</summary>
        public ConfigureLoggerParams(string token, uint identifier)
            : this(token, identifier.ToString())
        { }

        public string apiToken { get; set; }
        public string serialId { get; set; }
        /// <summary>
        /// No NullValueHandling is set on these members, so an unassigned section is sent as an
        /// explicit null.
        /// </summary>
        public Logging logging { get; set; }
        public Geonet geonet { get; set; }
    }

    public class ConfigureLoggerRequest : APIRequestBase
    {
        public ConfigureLoggerParams @params { get; set; }

        public ConfigureLoggerRequest(string token, string identifier)
        {
            method = "configureLogger";
            @params = new ConfigureLoggerParams(token,identifier);
        }       
    }
}
