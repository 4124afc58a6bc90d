/*
 * Base register addresses from zero. Unnamed members follow the previous value, so DateTime is 1,
 * Channel 5, BeaconInterval 6 and DataHead 7.
 */
namespace GarveVio.Proxy.Transport
{
	public enum Register : ulong
	{
		BaudRate = 0x0000,
		DateTime,
		BytePage = 4,
		Channel,
		BeaconInterval,
		DataHead,
		DataTail = 9,
		ErrorAddress = 11,
		DataArrayCount = 13,
		DataStartAddress = 15,
		ErrorCodeCount = 17,
		ActivityStatus = 21,
		FirmwareVersion = 22,
		NodeId = 25,
		NodeCount = 29,
		Debug = 30,
		FirstNodeInfo = 32,
		/// <summary>
		/// 0x3F000 is 258048 decimal.
		/// </summary>
		FirstErrorArray = 0x3F000
	};
}
