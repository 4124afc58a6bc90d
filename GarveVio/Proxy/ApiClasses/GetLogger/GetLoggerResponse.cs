/*
 * Shape of the getLogger reply. result carries the serial id and the shared configuration. Its
 * top-level properties hold activation and last-communication times read as DateTime. Its network
 * list gives each node's serial id with string-typed properties.
 */
using System;
using System.Collections.Generic;
using GarveVio.Proxy.ApiClasses.Configuration;

namespace GarveVio.Proxy.ApiClasses.GetLogger
{
	public class SuperProperties
	{
		/// <summary>
		/// These are DateTime fields, so a reply whose value cannot be read as a date makes
		/// deserialization of the whole reply fail.
		/// </summary>
		public DateTime activatedDate { get; set; }
		public bool active { get; set; }
		public DateTime lastComm { get; set; }
		public string nodeType { get; set; }
		public string nodeTypeDescription { get; set; }
	}

	public class Properties
	{
		public string dataType { get; set; }
		public string dataTypeDescription { get; set; }
		public string nodeType { get; set; }
		public string nodeTypeDescription { get; set; }
		public string supervisorId { get; set; }
	}

	public class Network
	{
		public string serialId { get; set; }
		public Properties properties { get; set; }
	}

	/// <summary>
	/// configuration reuses the shared Configuration shape with separate garvevio and logging
	/// sections.
	/// </summary>
	public class Result
	{
		public string serialId { get; set; }
		/// <summary>
		/// Written as Configuration.Configuration because the bare name here resolves to the
		/// namespace, not to the class inside it.
		/// </summary>
		public Configuration.Configuration configuration { get; set; }
		public SuperProperties properties { get; set; }
		public List<Network> network { get; set; }
	}

	public class GetLoggerResponse
	{
		public string jsonrpc { get; set; }
		public Int32 id { get; set; }
		public Result result { get; set; }
	}
}
