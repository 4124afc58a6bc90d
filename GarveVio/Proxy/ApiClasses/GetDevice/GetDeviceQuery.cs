/*
 * Builds the obsolete getDevice request. It does not derive from APIRequestBase, so it sets
 * jsonrpc itself, sends no version field, and sends an id of 0.
 */
using System;
using GarveVio.Proxy.ApiClasses.Configuration;

namespace GarveVio.Proxy.ApiClasses.GetDevice
{
	[Obsolete("API method getDevice is deprecated, please use getLogger method instead.")]
	public class GetDeviceQuery
	{
		public GetDeviceQuery(string token, string identifier)
		{
			jsonrpc = "2.0";
			method = "getDevice";
			@params = new Params { apiToken = token, serialId = identifier };
		}

		public string jsonrpc { get; set; }
		public string method { get; set; }
		public Int32 id { get; set; }
		public Params @params { get; set; }
	}

	public class Params
	{
		public string apiToken { get; set; }
		public string serialId { get; set; }
	}
}
