/*
 * Maps the registerDevice reply as a serial id, an access level string and a modified flag.
 */
namespace Caltetix.Server.ApiClasses.RegisterDevice
{
    public class Result
    {
        public string serialId { get; set; }
        public string accessLevel { get; set; }
        public bool modified { get; set; }
    }

    public class RegisterDeviceResponse : APIMessageBase
    {
        public Result result { get; set; }
    }
}
