/*
 * Reply to getAllPartialAddresses, read as a plain list of address strings under result, next to
 * the jsonrpc version and the id.
 */
using System.Collections.Generic;

namespace Caltetix.Server.ApiClasses.GetAllPartials
{
    public class GetAllPartialsResponse : APIRequestBase
    {
        public string jsonrpc { get; set; }
        public int id { get; set; }
        public Result result { get; set; }
    }

    public class Result
    {
        public List<string> addresses{ get; set; }
    }

   
}
