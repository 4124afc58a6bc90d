/*
 * Requests the two consecutive registers that hold one float.
 */
namespace Modbus.TCP
{
	public class ReadFloatRequest : ReadRequestBase
	{
		public ReadFloatRequest(ushort parameterAddress)
			: base(parameterAddress, 2)
		{
		}
	}
}
