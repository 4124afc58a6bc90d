using ProtocolHelper.DataFieldTypes;

namespace Modbus.TCP
{
	/// <summary>
	/// Represents a Response to a Modbus TCP/IP Read Register Request
	/// </summary>
	public class ReadRegisterResponse : ReadResponseBase
	{
		/// <summary>
		/// One register arrives as one unsigned 16-bit value after the byte count.
		/// </summary>
		private readonly UInt16DataField _data = new UInt16DataField();

		public ReadRegisterResponse()
		{
			FieldList.Add(_data);
		}

		public ushort Value
		{
			get { return _data.Value; }
		}
	}
}
