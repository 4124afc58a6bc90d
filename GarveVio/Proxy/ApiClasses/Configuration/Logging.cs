/*
 * Plain data holder for the logging configuration section: power mode and read interval.
 */
namespace GarveVio.Proxy.ApiClasses.Configuration
{
	public class Logging
	{
		public string powerMode { get; set; }
		public string powerModeDescription { get; set; }
		public int readInterval { get; set; }
	}
}
