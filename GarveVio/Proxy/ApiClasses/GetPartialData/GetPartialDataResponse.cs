/*
 * Shape of one page of a getPartialPackets reply: paging counts, the address, and timestamped
 * packet values. ToString renders a debug dump with the address line followed by one line per
 * packet, each value decoded from Base64 and shown as hex.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GarveVio.Proxy.ApiClasses.GetPartialData
{
	public class PartialPacket
	{
		public DateTime timestamp { get; set; }
		public string value { get; set; }
	}

	public class Result
	{
		public int page { get; set; }
		public int pageSize { get; set; }
		public int format { get; set; }
		public int totalPages { get; set; }
		public string address { get; set; }
		public List<PartialPacket> partialPackets { get; set; }

		public override string ToString()
		{
			// AppendLine after the header puts the first packet on its own line rather than after
			// "data=".
			StringBuilder retBuilder = new StringBuilder(String.Format("{0} data=", this.address));
			retBuilder.AppendLine();
			foreach (var partial in this.partialPackets)
			{
				// A value that is not valid Base64 makes FromBase64String throw FormatException,
				// which ends the whole dump.
				var value = Convert.FromBase64String(partial.value);
				retBuilder.AppendLine(String.Format("@{0} val= {1}",
					partial.timestamp, ProtocolHelper.DebugHelper.ByteArrayToHexString(value)));
			}
			return retBuilder.ToString();
		}
	}

	public class GetPartialDataResponse
	{
		public string jsonrpc { get; set; }
		public Int32 id { get; set; }
		public Result result { get; set; }
	}
}
