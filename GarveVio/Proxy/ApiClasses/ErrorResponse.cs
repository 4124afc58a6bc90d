/*
 * Describes a JSON-RPC error reply, whose error object carries a numeric code, a message and a
 * data string, and lists known error codes in the WebErrors enum.
 */
using System;

namespace GarveVio.Proxy.ApiClasses
{
	internal class ErrorResponse
	{
		public string jsonrpc { get; set; }
		public Int32 id { get; set; }
		public Error error { get; set; }
	}

	public class Error
	{
		public Int32 code { get; set; }
		public string message { get; set; }
		public string data { get; set; }
	}

	public enum WebErrors {
		// Standard JSON-RPC errors, -32768 to -32000
		PARSE_ERROR = -32700,
		INVALID_REQUEST = -32600,
		INVALID_METHOD = -32601,
		INVALID_PARAMS = -32602,
		INTERNAL_ERROR = -32603,
		/// <summary>
		/// Codes -32001 to -32004 lie inside the range above but are not among the five predefined
		/// JSON-RPC codes listed before them.
		/// </summary>
		TIMEOUT = -32001,
		AUTHENTICATION = -32002,
		INVALID_IDENTIFIER = -32003, // sensorID or serialID
		INVALID_FORMAT = -32004
	}
}
