/*
 * Builds the uploadPartialPackets request carrying an API token; the partialPackets list stays
 * null until assigned on params.
 */
using System.Collections.Generic;

namespace GarveVio.Proxy.ApiClasses.UploadPartialPackets
{
	public class UploadPartialPacketsRequest
		: APIRequestBase
    {
		public Params @params { get; set; }
		public UploadPartialPacketsRequest(string token, string id)
		{
			method = "uploadPartialPackets";
			@params = new Params { apiToken = token };
		}
	}

	public class Params
	{
		public string apiToken { get; set; }
		public List<string> partialPackets { get; set; }
	}
}
