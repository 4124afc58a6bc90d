/*
 * Plain data holder for the garvevio configuration section, used both in replies and in
 * configureLogger requests.
 */
namespace GarveVio.Proxy.ApiClasses.Configuration
{
	public class Garvevio
	{
		public int deploymentMode { get; set; }
		public int deploymentPeriod { get; set; }
		public int radioOffTime { get; set; }
		public int radioOnTime { get; set; }
		public string remoteRegisters { get; set; }
		public int utcOffset { get; set; }
	}
}
