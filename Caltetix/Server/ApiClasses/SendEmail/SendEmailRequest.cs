/*
 * Builds the "sendEmail" request with an empty params object that the caller fills with content,
 * password, subject and the recipient list.
 */
using System.Collections.Generic;

namespace Caltetix.Server.ApiClasses.SendEmail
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
