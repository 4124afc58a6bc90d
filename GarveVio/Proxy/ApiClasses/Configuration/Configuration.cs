/*
 * Groups the garvevio and logging settings sections into one configuration object.
 */
namespace GarveVio.Proxy.ApiClasses.Configuration
{
	public class Configuration
	{
		public Garvevio garvevio { get; set; }
		public Logging logging { get; set; }
	}
}
