using ProtocolHelper.DataFieldTypes;

namespace Modbus.TCP
{
	/// <summary>
	/// base class for all TCP write responses
	/// </summary>
	public class WriteResponseBase : ModbusTCPMessageBase
	{
		protected readonly UInt16DataField RegisterAddress = new UInt16DataField();
		private readonly UInt16DataField RegisterCount = new UInt16DataField();

		/// <summary>
		/// A write reply echoes the start address and the register count.
		/// </summary>
		public WriteResponseBase()
		{
			Header.UnitIdentifier = 1;
			FieldList.Add(RegisterAddress);
			FieldList.Add(RegisterCount);
		}
	}
}
