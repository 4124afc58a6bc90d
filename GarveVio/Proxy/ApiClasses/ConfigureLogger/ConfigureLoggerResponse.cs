/*
 * Shape of the configureLogger reply: result.settings returns read interval, deployment period and
 * UTC offset as integers.
 */
using System;
namespace GarveVio.Proxy.ApiClasses.ConfigureLogger
{
	public class ConfigureLoggerResponse
	{
		public string jsonrpc { get; set; }
		public Int32 id { get; set; }
		public Result result { get; set; }
	}

	public class Settings
	{
		public int readInterval { get; set; }
		public int deploymentPeriod { get; set; }
		public int utcOffset { get; set; }
	}

	public class Result
	{
		public Settings settings { get; set; }
	}
}
