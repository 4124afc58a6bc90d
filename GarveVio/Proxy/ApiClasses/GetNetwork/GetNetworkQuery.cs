/*
 * Builds the getNetwork request and describes its reply. result.settings carries read interval,
 * deployment period and UTC offset. result.network lists each node's serial id with numeric and
 * described data and node types.
 */
namespace GarveVio.Proxy.ApiClasses.GetNetwork
{
	public class Params
	{
		public string apiToken { get; set; }
		public string serialId { get; set; }
	}

	public class GetNetworkQuery
		: APIRequestBase
	{
		public Params @params { get; set; }
		public GetNetworkQuery(string token, string identifier)
		{
			method = "getNetwork";
			id = 45; // unused, just a specific number recognizable in http logs
			@params = new Params { apiToken = token, serialId = identifier };
		}
	}

	public class Settings
	{
		/// <summary>
		/// The deserializer calls this constructor before setting fields, so a reply that omits
		/// readInterval or deploymentPeriod keeps 10 and 60, and a missing utcOffset stays 0.
		/// </summary>
		public Settings() { readInterval = 10; deploymentPeriod = 60; } // setting defaults
		public int readInterval { get; set; }
		public int deploymentPeriod { get; set; }
		public int utcOffset { get; set; }
	}

	public class Network
	{
		public string serialId { get; set; }
		public int dataType { get; set; }
		public string dataTypeDescription { get; set; }
		public int nodeType { get; set; }
		public string nodeTypeDescription { get; set; }
	}

	public class Result
	{
		public Settings settings { get; set; }
		public System.Collections.Generic.List<Network> network { get; set; }
	}
}
