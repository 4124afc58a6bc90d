namespace Modbus.TCP
{
	/// <summary>
	/// represents a Modbus TCP/IP request to read the charge set point
	/// </summary>
	public class ReadSetPointRequest : ReadFloatRequest
	{
		/// <summary>
		/// Fixed register address of the set point.
		/// </summary>
		public ReadSetPointRequest() : base(2880)  
		{
		}
	}
}
