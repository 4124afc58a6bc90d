/*
 * Parameters for getAllPartialAddresses, filled in by GetAllPartialsQuery.
 */
namespace Caltetix.Server.ApiClasses.GetAllPartials
{
    public class Params
    {
        public string apiToken { get; set; }

        public string serialId { get; set; }

    }
}
