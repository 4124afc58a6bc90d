using ProtocolHelper.DataFieldTypes;

namespace Modbus.TCP
{
	/// <summary>
	/// Derive all modbus TCP reads from this class
	/// </summary>
	public class ReadResponseBase : ModbusTCPMessageBase
	{
		/// <summary>
		/// The device puts a byte count after the function code; replies are read as fields in that
		/// order.
		/// </summary>
		protected ByteDataField ByteCount = new ByteDataField();

		public ReadResponseBase()
		{
			FieldList.Add(ByteCount);
		}
	}
}
