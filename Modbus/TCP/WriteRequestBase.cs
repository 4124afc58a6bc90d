/*
 * Builds the fixed part of a function 0x10 write request, and subclasses append the register data
 * after the byte count.
 */
using ProtocolHelper.DataFieldTypes;

namespace Modbus.TCP
{
	/// <summary>
	/// base class for all TCP/IP write requests
	/// </summary>
	public class WriteRequestBase : ModbusTCPMessageBase
	{
		protected readonly UInt16DataField RegisterAddress = new UInt16DataField();
		private readonly UInt16DataField RegisterCount = new UInt16DataField();
		protected readonly ByteDataField ByteCountField = new ByteDataField();

		protected WriteRequestBase(ushort registerAddress, ushort registerCount)
		{
			Command.Value = 0x10;
			RegisterAddress.Value = registerAddress;
			RegisterCount.Value = registerCount;
			ByteCountField.Value = (byte) (registerCount*2);
			// The length covers unit id, function code, address, count and byte count (7 bytes)
			// plus the data, so two registers give 4 data bytes and a length of 11.
			Header.DataLength = (ushort)(7 + ByteCountField.Value);
			Header.UnitIdentifier = 1;
			FieldList.Add(RegisterAddress);
			FieldList.Add(RegisterCount);
			FieldList.Add(ByteCountField);
		}
	}
}
