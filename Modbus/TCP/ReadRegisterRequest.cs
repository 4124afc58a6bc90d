namespace Modbus.TCP
{
	/// <summary>
	/// represents a Modbus TCP/IP request to read a single register
	/// </summary>
	public class ReadRegisterRequest : ReadRequestBase
	{
		/// <summary>
		/// Reads exactly one register.
		/// </summary>
		public ReadRegisterRequest(ushort parameterAddress)
			: base(parameterAddress, 1)
		{
		}
	}
}
