using ProtocolHelper.DataFieldTypes;

namespace Modbus.TCP
{
	/// <summary>
	/// Represents a Modbus TCP/IP Write Register Request
	/// </summary>
	public class WriteRegisterRequest : WriteRequestBase
	{
		private readonly UInt16DataField _newRegisterValue = new UInt16DataField();
		/// <summary>
		/// The new value follows the byte count as a single 16-bit field.
		/// </summary>
		public WriteRegisterRequest(ushort registerAddress, ushort value)
			: base(registerAddress, 1)
		{
			_newRegisterValue.Value = value;
			FieldList.Add(_newRegisterValue);
		}
	}
}
