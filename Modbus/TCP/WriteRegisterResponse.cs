namespace Modbus.TCP
{
	/// <summary>
	/// Not much to speak of here...
	/// </summary>
	public class WriteRegisterResponse : WriteResponseBase
	{
	}
}
