/*
 * Lists the logger's log intervals with "L" and turns each reply line of the form "Interval #n
 * Length: x Iterations: y" into a OneInterval. The lines StartParsingResult returns for the list
 * header are scanned. A null result is reported as an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GK_LC_Lib.SimplifiedComm
{
    public class OneInterval
    {
        public int Number { get; set; }
        public int Length { get; set; }
        public int Iterations { get; set; }
    };

    public class CmdLogIntervalsDisplay : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"Log Intervals List";

        /// <summary>
        /// Results of the LogIntervals L2 display command
        /// </summary>
        public List<OneInterval> Intervals { get; private set; }

        public CmdLogIntervalsDisplay(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        /// <summary>
        /// reads the log intervals from the display
        /// </summary>
        public void SendAndReceive()
        {
            // Replaced before sending, so a failed call leaves an empty list rather than the
            // previous results.
            Intervals = new List<OneInterval>();

            var response = SendAndReceive("L", true, false);
            var lines = StartParsingResult(response, firstLinePattern);
            if (lines == null)
                throw new ApplicationException($"Unable to get Log Intervals: LC2 response '{response}'");

            foreach (var intervalLine in lines)
            {
                var match = Regex.Match(intervalLine, @"Interval #(\d+)\s+Length:\s*(\d+)\s+Iterations:\s*(\d+)");
                // The header and any other non-matching lines are skipped. For example, "Interval
                // #1 Length: 60 Iterations: 0" yields Number 1, Length 60 and Iterations 0.
                if (!match.Success)
                    continue;

                Intervals.Add(new OneInterval
                {
                    Number = int.Parse(match.Groups[1].Value),
                    Length = int.Parse(match.Groups[2].Value),
                    Iterations = int.Parse(match.Groups[3].Value)
                });
            }
        }
    }
}
