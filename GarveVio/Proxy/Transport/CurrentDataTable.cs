/*
 * Consecutive register addresses: BatteryVoltage is 3703, and each following member is one higher,
 * up to Seconds at 3708.
 */
namespace GarveVio.Proxy.Transport
{
	public enum CurrentDataTable : ushort
	{
		FirstRegister = 3703,
		BatteryVoltage = FirstRegister + 0,
		NodeTemp,
		SensorTemp,
		VwCounts,
		SignalStrength,
		Seconds
	}
}
