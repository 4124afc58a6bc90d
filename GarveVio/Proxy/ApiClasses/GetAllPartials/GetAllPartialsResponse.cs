/*
 * Shape of the getAllPartialAddresses reply: result.addresses lists address strings.
 */
using System;
using System.Collections.Generic;

namespace GarveVio.Proxy.ApiClasses.GetAllPartials
{
	public class GetAllPartialsResponse
	{
		public string jsonrpc { get; set; }
		public Int32 id { get; set; }
		public Result result { get; set; }
	}

	public class Result
	{
		public List<string> addresses { get; set; }
	}
}
