/*
 * Shape of the obsolete getDevices reply, whose result is a list of strings; the type is internal
 * to this assembly.
 */
using System;
using System.Collections.Generic;
using GarveVio.Proxy.ApiClasses.Configuration;
using Newtonsoft.Json;

namespace GarveVio.Proxy.ApiClasses.GetDevices
{
	[Obsolete("API method getDevices is deprecated, please use getLogger method instead.")]
	internal class GetDevicesResponse
	{
		public string jsonrpc { get; set; }
		public Int32 id { get; set; }
		public List<string> result { get; set; }
	}
}
