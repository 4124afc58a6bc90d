/*
 * Builds the "uploadPartialPackets" request with the token set; partialPackets stays null, and is
 * sent as null, until the caller assigns the list of packet strings.
 */
using System.Collections.Generic;
using Caltetix.Server.ApiClasses;

namespace Caltetix.Server.ApiClasses.UploadPartialPackets
{
    public class UploadPartialPacketsRequest : APIRequestBase
    {
        public Params @params { get; set; }

        public UploadPartialPacketsRequest(string token, string id = null)
        {
            method = "uploadPartialPackets";
            @params = new Params()
            {
                apiToken = token
            };
        }

    }

    public class Params
    {
        public string apiToken { get; set; }
        public List<string> partialPackets { get; set; }
    }
}
