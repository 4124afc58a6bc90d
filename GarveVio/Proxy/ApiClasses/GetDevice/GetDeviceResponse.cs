/*
 * Shape of the obsolete getDevice reply. result holds the serial id, a configuration block,
 * numeric data and node types, and a network list that pairs each serial id with its own
 * properties. Inside this namespace, the name Configuration means the class declared here, not the
 * shared configuration types.
 */
using System;
using System.Collections.Generic;
using GarveVio.Proxy.ApiClasses.Configuration;

namespace GarveVio.Proxy.ApiClasses.GetDevice
{
	public class Configuration
	{
		public Int32 deploymentPeriod { get; set; }
		public Int32 readInterval { get; set; }
		public Int32 utcOffset { get; set; }
	}

	public class Properties
	{
		public Int32 dataType { get; set; }
		public string dataTypeDescription { get; set; }
		public Int32 nodeType { get; set; }
		public string nodeTypeDescription { get; set; }
		/// <summary>
		/// supervisorId is a string here while dataType and nodeType are integers; the GetLogger
		/// Properties class uses strings for all five.
		/// </summary>
		public string supervisorId { get; set; }
	}

	public class Network
	{
		public string serialId { get; set; }
		public Properties properties { get; set; }
	}

	public class Result
	{
		public string serialId { get; set; }
		public Configuration configuration { get; set; }
		public Properties properties { get; set; }
		public List<Network> network { get; set; }
	}

	[Obsolete("API method getDevice is deprecated, please use getLogger method instead.")]
	public class GetDeviceResponse
	{
		public string jsonrpc { get; set; }
		public Int32 id { get; set; }
		public Result result { get; set; }
	}
}
