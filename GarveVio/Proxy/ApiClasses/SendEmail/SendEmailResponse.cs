/*
 * Shape of the sendEmail reply, whose result is a boolean.
 */
using System;

namespace GarveVio.Proxy.ApiClasses.SendEmail
{
	public class SendEmailResponse
    {
        public string jsonrpc { get; set; }
        public Int32 id { get; set; }
        public bool result { get; set; }
    }
}
