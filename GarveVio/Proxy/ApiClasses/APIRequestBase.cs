/*
 * Base for JSON-RPC request bodies: every subclass gets jsonrpc "2.0" and version "v7.1" here,
 * sets its own method, and keeps id at 0 unless it assigns one.
 */
using System;

namespace GarveVio.Proxy.ApiClasses
{
    public class APIRequestBase
    {
        public string jsonrpc { get; set; }
        public string method { get; set; }
        public Int32 id { get; set; }
        public string version { get; set; }

        public APIRequestBase()
        {
            jsonrpc = "2.0";
            version = "v7.1";
        }
    }
}
