/*
 * Builds the registerDevice request with a serial id; apiToken is not set here and stays null
 * unless assigned later.
 */
namespace GarveVio.Proxy.ApiClasses.RegisterDevice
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
			@params = new Params { serialId = serialNumber };
		}
	}
}
