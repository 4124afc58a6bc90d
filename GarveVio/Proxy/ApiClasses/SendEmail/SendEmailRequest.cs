/*
 * Builds the sendEmail request. The constructor only creates an empty params, so content,
 * password, subject and recipients are all null until set.
 */
using System.Collections.Generic;

namespace GarveVio.Proxy.ApiClasses.SendEmail
{
	public class SendEmailRequest : APIRequestBase
	{
		public Params @params { get; set; }
		public SendEmailRequest()
		{
			method = "sendEmail";
			@params = new Params();
		}
	}

	public class Params
	{
		public string content { get; set; }
		public string password { get; set; }
		public string subject { get; set; }
		public List<string> to { get; set; }
	}
}
