/*
 * Reads the multiplexer setup with "MXS" and builds one OneChannel per channel from the reply
 * lines. A "CH n: word" line gives the channel number and state. A linear (ZR) or poly (PA) gage
 * line is parsed through the CmdGageBase helpers, whose properties are then copied into the
 * current record. A record is added once both its channel and type are set, and then a fresh one
 * is started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GK_LC_Lib.SimplifiedComm
{
    public class OneChannel
    {
        public bool IsLinear { get; set; }

        public int Channel { get; set; }
        public bool Enabled { get; set; }

        public int Type { get; set; }
        public double? Zero { get; set; }
        public double? Factor { get; set; }
        public double? Offset { get; set; }

        public double? PolyA { get; set; }
        public double? PolyB { get; set; }
        public double? PolyC { get; set; }

    }
    /// <summary>
    /// Multiplexer command. Expects there to the be the same number of linear or poly inputs (the class
    /// handles either, although no mixing)
    /// </summary>
    public class CmdMultiplexerStatus: CmdGageBase
    {
        /// <summary>
        /// Raw lines from StartParsingResult, left in place after the call.
        /// </summary>
        public string[] Response;

        // what gets matched
        private const string firstLinePattern = @"(\d+)-Channel Multiplexer Setup";

        /// <summary>
        /// Not reset by SendAndReceive, so each call appends to the existing list.
        /// </summary>
        public List<OneChannel> Channels = new List<OneChannel>();

        public CmdMultiplexerStatus(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS + 5000)
        {
        }

        public void SendAndReceive()
        {
            var response = SendAndReceive("MXS", true, false);
            Response = StartParsingResult(response, firstLinePattern);
            if (Response == null)
                throw new ApplicationException($"Error on command 'MXS'.  LC2 response '{response}'");
            // -1 marks the channel and the type as not yet seen. Both must be non-negative before
            // the record is added.
            var current = new OneChannel {Type = -1, Channel = -1};
            foreach (var line in Response)
            {
                var match = Regex.Match(line, @"CH\s*(\d+):\s*(\w+)");
                if (match.Success)
                {
                    current.Channel = int.Parse(match.Groups[1].Value);
                    // Any state word other than "enabled", in any letter case, counts as disabled.
                    current.Enabled = match.Groups[2].Value.ToLower() == "enabled";
                }
                else if (line.Contains("ZR"))
                {
                    ParseLinear(line);
                    current.IsLinear = true;
                    current.Type = GageType;
                    current.Factor = Factor;
                    current.Offset = Offset;
                    current.Zero = Zero;
                }
                else if (line.Contains("PA"))
                {
                    ParsePoly(line);
                    current.IsLinear = false;
                    current.Type = GageType;
                    current.PolyA = PolyA;
                    current.PolyB = PolyB;
                    current.PolyC = PolyC;
                }

                // For example, "CH 3: ENABLED" followed by a ZR line with GT 1 gives Channel 3 and
                // Type 1, and the record is stored. A gage line that comes before its channel line
                // leaves Channel at -1, so its values are carried until the next channel line.
                if (current.Channel >= 0 && current.Type >= 0)
                {
                    Channels.Add(current);
                    current = new OneChannel {Type = -1, Channel = -1};
                }
            }
        }
    }

}
