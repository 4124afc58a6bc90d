using ProtocolHelper.DataFieldTypes;

namespace Modbus.TCP
{
	/// <summary>
	/// represents a modbus TCP/IP floating point write request
	/// </summary>
	public class WriteFloatRequest : WriteRequestBase
	{
		private readonly FloatOrderField _newFloatValue;
		public WriteFloatRequest(ushort parameterAddress, double value)
			: base(parameterAddress, 2)
		{
			// The value is narrowed to single precision and always sent most significant byte
			// first.
			_newFloatValue = new FloatOrderField(Int32ByteOrder.Msb) {Value = (float) value};
			FieldList.Add(_newFloatValue);
		}
	}
}
