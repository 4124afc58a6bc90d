/*
 * Builds the getAllPartialAddresses request. The second constructor chains to the first, which
 * creates @params, so the serial id and token can be assigned without a null check.
 */
namespace Caltetix.Server.ApiClasses.GetAllPartials
{
    public class GetAllPartialsQuery : APIRequestBase
    {
        public Params @params { get; set; }
        
        public GetAllPartialsQuery():base()
        {
            @params = new Params();
            this.method = "getAllPartialAddresses";
        }

        public GetAllPartialsQuery(string serialNumber, string token) : this()
        {
            @params.serialId = serialNumber;
            this.@params.apiToken = token;
        }
    }
}
