namespace GarveVio.Proxy.Transport
{
	/// <summary>
	/// The metadata registers MetaInfo reads and writes one at a time, named after MetaRegister;
	/// a 32-bit value is addressed by its low word, which comes first.
	/// </summary>
	public enum TableAddresses : ushort
	{
		MetaDataIndexResponse = MetaRegister.MetaDataIndex,
		ReadAddressR = MetaRegister.DataReadLsw,
		WriteAddressR = MetaRegister.DataWriteLsw,
		StartAddressR = MetaRegister.DataStartAddressLsw,
		DataCountR = MetaRegister.DataArrayCountLsw,
		ErrorWriteAddressR = MetaRegister.ErrorWriteAddress,
		ErrorReadAddressR = MetaRegister.ErrorReadAddress,
		ErrorCountR = MetaRegister.ErrorCodeCount,
		/// <summary>
		/// Writing 0 to the error count clears it.
		/// </summary>
		ClearErrorCountR = ErrorCountR,
		AddrScanRate = MetaRegister.ScanRateMinutes,
		ModbusReadAddress = MetaRegister.ModbusReadLsw,
		ModbusWriteAddress = MetaRegister.ModbusWriteLsw,
		TimeoutR = MetaRegister.DeployTimeout,
		SetupOffTimeR = MetaRegister.DeployOffTime,
		SetupOnTimeR = MetaRegister.DeployOnTime,
		NormalOffTimeMiliSecondsR = MetaRegister.NormalOffTime,
		NormalOnTimeMiliSecondsR = MetaRegister.NormalOnTime
	}
}
