/*
 * Top-level getNetwork reply, wrapping the Result type declared with the query.
 */
using System;
namespace GarveVio.Proxy.ApiClasses.GetNetwork
{
	public class GetNetworkResponse
	{
		public string jsonrpc { get; set; }
        public Int32 id { get; set; }
		public Result result { get; set; }
	}
}
