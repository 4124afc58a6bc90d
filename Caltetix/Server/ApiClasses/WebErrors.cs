namespace Caltetix.Server.ApiClasses
{
    /// <summary>
    /// <para>Error Handling</para>
    /// 
    /// <para>
    /// From the ISM 
    /// 
    /// </para>
    /// Note: Web Errors are not published in the API Documentation. Please refer
    /// to the JSON-RPC Specification Section 5.1 for possible values and defintions.
    /// ref: [http://www.jsonrpc.org/specification#error_object]
    /// 
    /// </summary>
    /// 
    public enum WebErrors
    {
        PARSE_ERROR = -32700,//  Parse error #Invalid JSON was received by the server.  An error occurred on the server while parsing the JSON text
        INVALID_REQUEST = -32600,//    Invalid Request   The JSON sent is not a valid Request object.
        INVALID_METHOD = -32601,//   Method not found  The method does not exist / is not available.
        INVALID_PARAMS = -32602,//  Invalid params    Invalid method parameter(s).
        INTERNAL_ERROR = -32603,//    Internal error    Internal JSON - RPC error.
        /// <summary>
        /// Codes from -32001 to -32004 fall in the JSON-RPC range that is reserved for
        /// server-defined errors.
        /// </summary>
        TIMEOUT = -32001,
        AUTHENTICATION = -32002,
        INVALID_IDENTIFIER = -32003,
        INVALID_FORMAT = -32004,
    }
}
