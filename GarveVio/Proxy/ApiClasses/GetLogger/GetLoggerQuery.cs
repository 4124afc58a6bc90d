/*
 * Builds the getLogger request from an API token and a logger serial id, inheriting the jsonrpc
 * and version defaults from the base.
 */
using GarveVio.Proxy.ApiClasses.Configuration;

namespace GarveVio.Proxy.ApiClasses.GetLogger
{
	public class GetLoggerQuery : APIRequestBase
	{
		public GetLoggerQuery(string token, string identifier)
		{
			method = "getLogger";
			@params = new Params { apiToken = token, serialId = identifier };
		}

		public Params @params { get; set; }
	}

	public class Params
	{
		public string apiToken { get; set; }
		public string serialId { get; set; }
	}
}
