/*
 * Shape of the uploadPartialPackets reply, whose result reports a processed count as an integer.
 */
using System;

namespace GarveVio.Proxy.ApiClasses.UploadPartialPackets
{
	public class UploadPartialPacketsResponse
    {
        public string jsonrpc { get; set; }
        public Int32 id { get; set; }
        public Result result { get; set; }
    }

    public class Result
    {
        public Int32 processed { get; set; }
    }
}
