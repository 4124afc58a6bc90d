/*
 * Names 16-bit register addresses: a consecutive block from 0x0E00 and one separate address.
 */
namespace GarveVio.Proxy.Transport
{
	public enum GlobalRegister : ushort
	{
		/// <summary>
		/// The block starts at 0x0E00 (3584), so Page is 0x0E17.
		/// </summary>
		FirstRegister = 0x0E00,
		FirmwareVersionMajor = FirstRegister,
		/// <summary>
		/// Unassigned members count up by one, so inserting a member shifts every later address.
		/// </summary>
		FirmwareVersionMinor,
		FirmwareVersionBug,
		CrystalFrequencyLSW,
		CrystalFrequnecyMSW,
		FirstOrderCoefLsw,
		FirstOrderCoefMsw,
		Sslottime,
		Nslottime,
		Config,
		AlarmMinutes,
		Minutes,
		Command,
		RadioChannel,
		RTCCal,
		SerialNumberLSW,
		SerialNumberMSW,
		ModbusTimeout,
		ScanRateTemp,
		TzOffset,
		DateTimeSm,
		DateTimeHd,
		DateTimeMy,
		Page,
		/// <summary>
		/// Set explicitly, outside the consecutive block.
		/// </summary>
		BackupLocation = 0x7400
	}
}
