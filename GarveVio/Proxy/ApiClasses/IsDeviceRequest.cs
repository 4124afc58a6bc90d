/*
 * Builds the isDevice request by hand instead of from APIRequestBase, so no version is sent.
 * params holds a fixed password, and serialId stays null until set.
 */
using System;

namespace GarveVio.Proxy.ApiClasses
{
	public class Params
	{
		public string password { get; set; }
		public string serialId { get; set; }
	}

	public class IsDeviceRequest
    {
        public string jsonrpc { get; set; }
        public string method { get; set; }
        public Int32 id { get; set; }
		public Params @params { get; set; }

        public IsDeviceRequest()
        {
            jsonrpc = "2.0";
            method = "isDevice";
            @params = new Params { password = "<SERVICE_PASSWORD>" };
        }
    }
}
