/*
 * Reads the logger's date format with "DF", or sets it by appending the enum's integer value. The
 * matched reply line is kept in FormatLine.
 */
using System;
using System.Linq;
using Agent.Core.SensorNetworks;
using Agent.Core.Logging;

namespace GK_LC_Lib.SimplifiedComm
{
    public class CmdDateFormat : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"Date format is (.+)\.";

        /// <summary>
        /// Format is set
        /// </summary>
        public DateFormat.Type Format { get; private set; }

        /// <summary>
        /// Format in returned line so can store contents of command
        /// </summary>
        public string FormatLine { get; private set; }

        public CmdDateFormat(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        public void SendAndReceive(DateFormat.Type? format = null)
        {
            var command = "DF";
            if (format != null)
                command += ((int) format).ToString();

            FormatLine = SendReceiveMatchGetLine(command, firstLinePattern);
            // A reply line containing "julian", in any letter case, maps to Julian. Every other
            // reply, including one not recognised, maps to MonthDayYear.
            Format = FormatLine.ToLower().Contains("julian") ? DateFormat.Type.Julian : DateFormat.Type.MonthDayYear;
        }
    }
}
