/*
 * Shape of the registerDevice reply: the serial id, an access level string and a modified flag.
 */
using System;

namespace GarveVio.Proxy.ApiClasses.RegisterDevice
{
	public class Result
	{
		public string serialId { get; set; }
		public string accessLevel { get; set; }
		public bool modified { get; set; }
	}

	public class RegisterDeviceResponse
	{
		public string jsonrpc { get; set; }
        public Int32 id { get; set; }
		public Result result { get; set; }
	}
}
