/*
 * Builds the configureLogger request, which carries an API token, a serial id, and optional
 * logging and garvevio sections reused from the shared configuration types.
 */
using GarveVio.Proxy.ApiClasses.Configuration;

namespace GarveVio.Proxy.ApiClasses.ConfigureLogger
{
	public class ConfigureLoggerRequest : APIRequestBase
	{
		public Params @params { get; set; }
		public ConfigureLoggerRequest(string token, string identifier)
		{
			method = "configureLogger";
			@params = new Params(token, identifier);
		}
	}

	public class Params
	{
		public string apiToken { get; set; }
		public string serialId { get; set; }
		public Logging logging { get; set; }
		public Garvevio garvevio { get; set; }

		/// <summary>
		/// logging and garvevio stay null unless set, and are then sent as null.
		/// </summary>
		public Params(string token, string identifier)
		{
			apiToken = token;
			serialId = identifier;
		}
		/// <summary>
		/// Overload for numeric serials: the uint is converted with ToString before the string
		/// constructor runs, so 42 is sent as "42".
		/// </summary>
		public Params(string token, uint identifier)
			: this(token, identifier.ToString())
		{
		}
	}
}
