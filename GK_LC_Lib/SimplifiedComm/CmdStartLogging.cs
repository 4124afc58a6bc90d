using System;
using System.Text.RegularExpressions;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Starts logging at a specified time or immediately
    /// </summary>
    public class CmdStartLogging : CommandBase
    {
        private const string firstLinePattern = @"Logging.*start";

        public CmdStartLogging(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
            // The start reply has no final asterisk.
            _expectFinalAsterisk = false;
        }

        /// <summary>
        /// Sends the command if the specified start time, if not present, starts immediately
        /// </summary>
        public void SendAndReceive(string time = "")
        {
            // An empty or null time sends just "ST", which starts at once.
            time = CleanupTime(time);
            var match = SendReceiveAndMatch("ST" + time, firstLinePattern);
        }

        /// <summary>
        /// gets the incoming start and returns a start in the format expected by the LC2. Split for testing.
        /// </summary>
        public static string CleanupTime(string time)
        {
            // Null is returned as is, and "ST" + null gives "ST".
            if (string.IsNullOrEmpty(time))
                return time;

            // Only the first h:m pair is used, and its values are not range-checked, e.g. "7:5"
            // becomes "07:05" and "99:99" passes.
            var match = Regex.Match(time, @"(\d+):(\d+)");
            if (!match.Success)
                throw new ApplicationException("Start/Stop Logging time must be in format 'HH:MM'");
            
            var hr = match.Groups[1].Value;
            if (hr.Length < 2)
                hr = "0" + hr;
            var min = match.Groups[2].Value;
            if (min.Length < 2)
                min = "0" + min;
            return hr + ":" + min;
        }
    }
}
