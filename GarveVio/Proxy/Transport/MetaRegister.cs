/*
 * Register map from 3608 in which each unnamed member is one more than the previous. Values
 * needing two registers take an LSW and an MSW, so Eor45 lands on 3639, just before
 * NetInfoRegister's 3640.
 */
namespace GarveVio.Proxy.Transport
{
	public enum MetaRegister : ushort
	{
		FirstRegister = 3608,
		MetaDataIndex = FirstRegister + 0x00,
		DataReadLsw,
		DataReadMsw,
		DataWriteLsw,
		DataWriteMsw,
		DataStartAddressLsw,
		DataStartAddressMsw,
		DataArrayCountLsw,
		DataArrayCountMsw,
		ErrorWriteAddress,
		ErrorReadAddress,
		ErrorCodeCount,
		BootCount,
		MetaDataWrites,
		ScanRateMinutes,
		ModbusReadLsw,
		ModbusReadMsw,
		ModbusWriteLsw,
		ModbusWriteMsw,
		BoostHigh,
		BoostLow,
		PowerWarningLevel,
		IndicateTime,
		DeployTimeout,
		DeployOffTime,
		DeployOnTime,
		NormalOffTime,
		NormalOnTime,
		Spare4,
		Eor01,
		Eor23,
		Eor45,
		/// <summary>
		/// Set explicitly to 0x5C00, outside the sequence above.
		/// </summary>
		BackupLocation = 0x5C00
	}
}
