/*
 * Defines the JSON-RPC envelope shared by requests and replies. Each APIMessageBase starts with
 * jsonrpc "2.0" and a version string from its constructor, and requests add a method name. Error
 * replies carry a code, a message and data.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses
{
    public class APIRequestBase : APIMessageBase
    {
        public string method { get; set; }
        
        public override string ToString()
        {
            // The arrow marks an outgoing request, so method "getLogger" with id 7 gives
            // "->getLogger 7", while the base form prints "<- 7".
            return $"->{method} {id}";
        }
    }

    public class APIMessageBase
    {
        public string jsonrpc { get; set; }
        public int id { get; set; }
        public string version { get; set; }

        public APIMessageBase()
        {
            jsonrpc = "2.0";
            version = "v10.1";
        }
        public override string ToString()
        {
            return $"<- {id}";
        }
    }

    /// <summary>
    /// QueryAndResponse parses every reply into this type first, and a non-null error stops the
    /// typed parse.
    /// </summary>
    internal class ErrorResponse
    {
        public string jsonrpc { get; set; }
        public int id { get; set; }
        public Error error { get; set; }
    }

    public class Error
    {
        public int code { get; set; }
        public string message { get; set; }
        public string data { get; set; }
    }
}
