/*
 * Builds the getNetwork request with the fixed id 45 and the caller's token and serial id in
 * @params.
 */
namespace Caltetix.Server.ApiClasses.GetNetwork
{
    public class GetNetworkQuery : APIRequestBase
    {
        public Params @params { get; set; }

        public GetNetworkQuery(string token, string identifier)
        {
            this.method = "getNetwork";
            this.id = 45;
            this.@params = new Params()
            {
                apiToken = token,
                serialId = identifier
            };
        }
    }
}
