/*
 * Builds a function 3 read request for a register address and count, addressed to unit 1.
 */
using ProtocolHelper.DataFieldTypes;

namespace Modbus.TCP
{
	/// <summary>
	/// represents a modbus TCP/IP Read Request
	/// </summary>
	public class ReadRequestBase : ModbusTCPMessageBase
	{
		protected readonly UInt16DataField RegisterAddress;
		private readonly UInt16DataField RegisterCount;
		

		public ReadRequestBase(ushort registerAddress, ushort registerCount)
		{
			RegisterAddress = new UInt16DataField();
			RegisterCount = new UInt16DataField();
			Command.Value = 3;
			RegisterAddress.Value = registerAddress;
			RegisterCount.Value = registerCount;
			// The length is 6 = unit id 1 + function code 1 + address 2 + count 2 bytes.
			Header.DataLength = 6;
			Header.UnitIdentifier = 1;
			FieldList.Add(RegisterAddress);
			FieldList.Add(RegisterCount);
		}
	}
}
