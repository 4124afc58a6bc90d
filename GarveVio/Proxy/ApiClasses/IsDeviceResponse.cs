/*
 * Shape of the isDevice reply, whose result arrives as a string.
 */
using System;

namespace GarveVio.Proxy.ApiClasses
{
	public class IsDeviceResponse
    {
        public string jsonrpc { get; set; }
        public Int32 id { get; set; }
        public string result { get; set; }
    }
}
