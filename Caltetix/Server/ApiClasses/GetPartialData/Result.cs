/*
 * Holds a getPartialPackets reply: one page of PartialPacket entries for a single address, each a
 * timestamp with a Base64 value. Result.ToString decodes these values to print one hex line per
 * packet.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ProtocolHelper;

namespace Caltetix.Server.ApiClasses.GetPartialData
{

    public class GetPartialDataResponse : APIMessageBase
    {
        public Result result { get; set; }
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
            StringBuilder b = new StringBuilder(address + " data=");
            b.AppendLine();
            foreach (var partial in partialPackets)
            {
                byte[] packet = Convert.FromBase64String(partial.value);
                b.AppendLine($"@{partial.timestamp} val= {DebugHelper.ByteArrayToHexString(packet)}");
            }
            return b.ToString();
        }
    }

    public class PartialPacket
    {
        public DateTime timestamp { get; set; }
        
        public string value { get; set; }
    }
}
