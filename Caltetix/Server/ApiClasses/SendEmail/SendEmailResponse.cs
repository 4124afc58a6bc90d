/*
 * Maps the sendEmail reply, whose result is one boolean.
 */
namespace Caltetix.Server.ApiClasses.SendEmail
{
    public class SendEmailResponse : APIMessageBase
    {
        public bool result { get; set; }
    }
}
