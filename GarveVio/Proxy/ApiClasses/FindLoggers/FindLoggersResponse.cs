/*
 * Shape of the findLoggers reply, whose result is a plain list of strings.
 */
using System;
using System.Collections.Generic;
using GarveVio.Proxy.ApiClasses.Configuration;
using Newtonsoft.Json;

namespace GarveVio.Proxy.ApiClasses.FindLoggers
{
	internal class FindLoggersResponse
	{
		public string jsonrpc { get; set; }
		public Int32 id { get; set; }
		public List<string> result { get; set; }
	}
}
