namespace Modbus.TCP
{
	/// <summary>
	/// Represents a Response from an attempt to write a floating point value to the modbus TCP server
	/// </summary>
	public class WriteFloatResponse : WriteRegisterResponse
	{
	}
}
