/*
 * Builds the obsolete getDevices request. The token-only constructor sends just apiToken. The
 * Params overload can add data type, node type and supervisor filters.
 */
using System;
using GarveVio.Proxy.ApiClasses.Configuration;
using Newtonsoft.Json;

namespace GarveVio.Proxy.ApiClasses.GetDevices
{
	[Obsolete("API method getDevices is deprecated, please use findLoggers method instead.")]
	public class GetDevicesQuery
		: APIRequestBase
	{
		public GetDevicesQuery() : base()
		{
			method = "getDevices";
		}

		public GetDevicesQuery(string token) : this()
		{
			@params = new Params { apiToken = token };
		}

		public GetDevicesQuery(Params parameters) : this()
		{
			@params = parameters;
		}

		public Params @params { get; set; }
	}

	public class Params
	{
		public string apiToken { get; set; }
		/// <summary>
		/// All three filters are optional, and any that is null is omitted from the JSON rather
		/// than sent as null.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public int? dataType { get; set; }
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public int? nodeType { get; set; }
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public int? supervisorId { get; set; }
	}
}
