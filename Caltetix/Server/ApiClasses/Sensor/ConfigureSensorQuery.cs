/*
 * Builds the "configureSensor" request from caller-made params that hold the token, the sensor
 * serial id and a Location.
 */
using System;
using Caltetix.Server.ApiClasses.Logger;

namespace Caltetix.Server.ApiClasses.Sensor
{
    public class ConfigureSensorQuery : APIRequestBase
    {
        public ConfigureSensorParams @params { get; set; }

        public ConfigureSensorQuery(ConfigureSensorParams config)
        {
            method = "configureSensor";
            @params = config;

            // The check runs after assignment, but a null config still throws
            // ArgumentNullException inside the constructor, so no half-built query is returned.
            if (null == @params)
            {
                throw new ArgumentNullException("config");
            }
        }
    }

    public class ConfigureSensorParams
    {
        public string apiToken { get; set; }
        public string serialId { get; set; }
        public Location location { get; set; }

        public ConfigureSensorParams(string apiToken, string serialId, Location location)
        {
            this.apiToken = apiToken;
            this.serialId = serialId;
            this.location = location;
        }
    }
}
