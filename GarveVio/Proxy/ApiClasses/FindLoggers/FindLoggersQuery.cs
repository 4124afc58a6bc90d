/*
 * Builds the findLoggers request. The token-only constructor sends just the API token with no
 * filters. The Params overload lets a caller add data type, node type and supervisor filters.
 */
using GarveVio.Proxy.ApiClasses.Configuration;
using Newtonsoft.Json;

namespace GarveVio.Proxy.ApiClasses.FindLoggers
{
	public class FindLoggersQuery : APIRequestBase
	{
		public Params @params { get; set; }

		public FindLoggersQuery() : base()
		{
			method = "findLoggers";
		}

		public FindLoggersQuery(string token) : this()
		{
			@params = new Params { apiToken = token };
		}

		public FindLoggersQuery(Params parameters) : this()
		{
			@params = parameters;
		}
	}

	public class Params
	{
		public string apiToken { get; set; }
		/// <summary>
		/// dataType and supervisorId are dropped from the JSON when null; nodeType has no such
		/// attribute, so a null nodeType is still sent as null.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public int? dataType { get; set; }
		public string nodeType { get; set; }
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public int? supervisorId { get; set; }
	}
}
