/*
 * Models the getNetwork reply. result carries the network Settings and a list of Network nodes,
 * each with numeric data and node types and their text descriptions. GetNetworkResponse declares
 * jsonrpc and id itself rather than deriving from a base message type.
 */
using System.Collections.Generic;

namespace Caltetix.Server.ApiClasses.GetNetwork
{
    public class Settings
    {
        /// <summary>
        /// Json.NET calls this constructor first, so readInterval stays 10 and deploymentPeriod
        /// stays 60 when the reply omits them, while utcOffset falls back to 0.
        /// </summary>
        public Settings()
        {
            readInterval = 10;
            deploymentPeriod = 60;
        }

        public int readInterval { get; set; }
        public int deploymentPeriod { get; set; }
        public int utcOffset { get; set; }
    }

    public class Network
    {
        public string serialId { get; set; }
        public int dataType { get; set; }
        public string dataTypeDescription { get; set; }
        public int nodeType { get; set; }
        public string nodeTypeDescription { get; set; }
    }

    public class Result
    {
        public Settings settings { get; set; }
        public List<Network> network { get; set; }
    }

    public class GetNetworkResponse
    {
        public string jsonrpc { get; set; }
        public int id { get; set; }
        public Result result { get; set; }
    }
}
