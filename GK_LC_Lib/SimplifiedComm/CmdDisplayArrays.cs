using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Agent.Core.Logging;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Command was observed to send... 
    /// 
    /// DEBUG:  Received from LC2: 'D2
    /// 2696,14-Oct-20,22:00:00,23.546000,7.039000
    /// 2697,14-Oct-20,22:10:00,23.539000,
    /// 2698,14-Oct-20,22:20:00,23.530000,
    /// 2699,14-Oct-20,22:30:00,23.529000,...
    /// 
    /// </summary>
    public class CmdDisplayArrays : CommandBase
    {
        // what gets matched
        private const string arrayPattern = @"2\d\d\d,\d+,\d+,";
        
        /// <summary>
        /// the LC2 Arrays as CSV strings
        /// </summary>
        public List<string> Arrays { get; private set; }

        /// <summary>
        /// Allows 30 seconds, since many arrays can come back in one reply.
        /// </summary>
        public CmdDisplayArrays(ILC2Transport transport) : base(transport, arrayPattern, 30*1000)
        {
        }

        /// <summary>
        /// Displays the "numberOfArrays" most recent arrays
        /// </summary>
        public void SendAndReceive(uint numberOfArrays)
        {
            var command = $"D{numberOfArrays}";
            // Reads the raw reply so that every line can be checked, not only the first match.
            var response = SendAndReceive(command, true, false);
            var lines = StartParsingResult(response, arrayPattern);
            // A null result means the pattern never turned up in the reply.
            if (lines == null)
                throw new ApplicationException($"Error on command '{command}'.  LC2 response '{response}'");
            Arrays = new List<string>();
            foreach (var line in lines)
            {
                // Keeps only lines that start like an array record, so the echoed command and any
                // trailer lines are dropped.
                var match = Regex.Match(line, arrayPattern);
                if (match.Success)
                    Arrays.Add(line);
            }
        }
    }
}
