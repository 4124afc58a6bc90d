/*
 * Builds the getAllPartialAddresses request. The parameterless constructor creates params first,
 * so the two-argument overload can fill serialId and apiToken after chaining to it.
 */
using GarveVio.Proxy.ApiClasses.Configuration;

namespace GarveVio.Proxy.ApiClasses.GetAllPartials
{
	class GetAllPartialsQuery : APIRequestBase
	{
		public Params @params { get; set; }
		public GetAllPartialsQuery()
		{
			@params = new Params();
			method = "getAllPartialAddresses";
		}

		/// <summary>
		/// Argument order is serial first and token second, the reverse of the other queries'
		/// constructors.
		/// </summary>
		public GetAllPartialsQuery(string serialNumber, string token)
			: this()
		{
			@params.serialId = serialNumber;
			@params.apiToken = token;
		}
	}

	public class Params
	{
		public string apiToken { get; set; }
		public string serialId { get; set; }
	}
}
