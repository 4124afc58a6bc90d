/*
 * Pairs a multi-register TCP read request with a response that keeps the raw data bytes after the
 * byte count as Payload.
 */
using ProtocolHelper.DataFieldTypes;

namespace Modbus.TCP
{
	/// <summary>
	/// represents a Modbus TCP/IP request to read multiple registers
	/// </summary>
	public class ReadBlockRequest : ReadRequestBase
	{
		public ReadBlockRequest(ushort registerAddress, ushort registerCount)
			: base(registerAddress, registerCount)
		{
		}
	}

	public class ReadBlockResponse : ReadResponseBase
	{
		public byte[] Payload;

		/// <summary>
		/// Hides the base UnPack, and after the header, function code and byte count fields it
		/// copies every remaining byte into Payload.
		/// </summary>
		public void UnPack(byte[] array)
		{
			uint offset = 0;
			foreach (var field in FieldList)
			{
				field.UnPack(array, ref offset);
				if ((Command.Value & 0x80) > 0) //test for exception
				{
					throw new System.ApplicationException(string.Format("Modbus Exception, code = {0}", Command.Value));
				}
			}
			Payload = new byte[array.Length - offset];
			System.Buffer.BlockCopy(array, (int) offset, Payload, 0, Payload.Length);
		}
	}
}
