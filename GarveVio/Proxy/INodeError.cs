/*
 * One node error record: serial number, time, error code, battery voltage and node temperature.
 */
using System;

namespace GarveVio.Proxy
{
	public interface INodeError
	{
		uint SerialNumber { get; set; }
		DateTime Time { get; set; }
		ushort ErrorCode { get; set; }
		ushort BatteryVoltage { get; set; }
		short NodeTemp { get; set; }
	}
}
