/*
 * Parameters for getNetwork: the API token and the serial id, set by GetNetworkQuery.
 */
namespace Caltetix.Server.ApiClasses.GetNetwork
{
    public class Params
    {
        public string apiToken { get; set; }

        public string serialId { get; set; }
    }
}
