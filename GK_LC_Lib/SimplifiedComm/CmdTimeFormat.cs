/*
 * Reads the logger's time format with "TF", or sets it by appending the enum's integer value. The
 * matched reply line is kept in FormatLine.
 */
using System;
using System.Linq;
using Agent.Core.SensorNetworks;
using Agent.Core.Logging;

namespace GK_LC_Lib.SimplifiedComm
{
    public class CmdTimeFormat : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"Time format is (.+)\.";

        /// <summary>
        /// Format is set
        /// </summary>
        public TimeFormat.Type Format { get; private set; }

        /// <summary>
        /// Format in returned line so can store contents of command
        /// </summary>
        public string FormatLine { get; private set; }

        public CmdTimeFormat(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        public void SendAndReceive(TimeFormat.Type? format = null)
        {
            var command = "TF";
            if (format != null)
                command += ((int) format).ToString();

            FormatLine = SendReceiveMatchGetLine(command, firstLinePattern);
            // A reply containing "hh,mm", in any letter case, maps to HH_MM_SS. Every other reply,
            // including one not recognised, maps to HHMMSS.
            Format = FormatLine.ToLower().Contains("hh,mm") ? TimeFormat.Type.HH_MM_SS : TimeFormat.Type.HHMMSS ;
        }
    }
}
