/*
 * Builds the "registerDevice" request from a serial number only; apiToken stays null and is still
 * sent as null.
 */
namespace Caltetix.Server.ApiClasses.RegisterDevice
{
    public class Params
    {
        public string apiToken { get; set; }
        public string serialId { get; set; }
    }

    public class RegisterDeviceQuery : APIRequestBase
    {
        public Params @params { get; set; }

        public RegisterDeviceQuery(string serialNumber)
        {
            method = "registerDevice";
            @params = new Params()
            {
                serialId = serialNumber
            };
        }      
    }
}
