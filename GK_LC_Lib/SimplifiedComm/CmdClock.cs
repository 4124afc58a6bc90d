/*
 * Reads the unit's clock with "C", or sets it with "CS" plus the new time, and stores the time the
 * reply reports in LC2Clock. The base class sends the command and returns the match of the
 * date/time line.
 */
using System;
using System.Linq;
using System.Globalization;
using Agent.Core.Logging;

namespace GK_LC_Lib.SimplifiedComm
{
    public class CmdClock : CommandBase
    {
        private const string firstLinePattern = @"Date:\s*(\d+/\d+/\d+)\s+Time:\s*(\d+:\d+:\d+)";

        public DateTime LC2Clock { get; private set; }

        public CmdClock(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        public void SendAndReceive(DateTime? newDateTime = null)
        {
            DateTime dateTime;
            var cmd = "C";
            if (newDateTime != null)
            {
                dateTime = newDateTime.Value;
                // For 5 March 2021 14:07:09 this builds "CS03/05/21/14:07:09".
                cmd = string.Format("CS{0:MM}/{0:dd}/{0:yy}/{0:HH}:{0:mm}:{0:ss}", dateTime);
            }

            var match = SendReceiveAndMatch(cmd, firstLinePattern);
            var dateString = match.Groups[1].Value + " " + match.Groups[2].Value;

            try
            {
                // Parses a two-digit year with the fixed en-US culture. Any parse failure is
                // rethrown with a hint about the clock battery.
                LC2Clock = DateTime.ParseExact(dateString, "MM/dd/yy HH:mm:ss", CultureInfo.GetCultureInfo("en-US"),
                    DateTimeStyles.AssumeLocal);
            }
            catch (Exception)
            {
                throw new ApplicationException("Did not get a valid time from the unit, the clock battery could be dead");
            }
        }
    }
}
