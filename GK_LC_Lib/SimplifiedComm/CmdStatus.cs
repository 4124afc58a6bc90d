using System;
using System.Text.RegularExpressions;
using Agent.Core.SensorNetworks;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Class representing LC status command.  Can send command and parse the return to get
    /// various info about LC.
    /// </summary>
    public class CmdStatus : CommandBase
    {
        /// <summary>
        /// Either line marks the start of the status block; "GT:" comes from logging devices, the
        /// other from multiplexers.
        /// </summary>
        private const string firstLinePattern =
            @"(GT:)|(Multiplexer Selected)";

        /// <summary>
        /// Create class that can send status command to LC, and parse the results.
        /// </summary>
        /// <param name="transport">How to send data to the LC.</param>
        public CmdStatus(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        /// <summary>
        ///  Device type that supports GT command or a mux.
        ///  </summary>
        public DeviceType Lc2DeviceType { get; private set; }

        /// <summary>
        /// Interval of updates in samples/hour for devices that have an interval.
        /// </summary>
        public int ScanInterval { get; private set; }

        /// <summary>
        /// Is LC currently logging?
        /// </summary>
        public bool IsLogging { get; private set; }

        /// <summary>
        /// Are log intervals enabled?
        /// </summary>
        public bool LogIntervalsEnabled { get; private set; }

        /// <summary>
        /// Monitor mode enabled?
        /// </summary>
        public bool MonitorModeEnabled { get; private set; }

        /// <summary>
        /// If somebody already configured the start time for logging, this
        /// will be set by the command.
        /// </summary>
        public string LoggingStartTime { get; private set; }

        /// <summary>
        /// If somebody already configured the stop time for logging, this
        /// will be set by the command.
        /// </summary>
        public string LoggingStopTime { get; private set; }

        /// <summary>
        /// Try to send the command, and parse the resulting data to
        /// set the properties in this class.
        /// </summary>
        public void SendAndReceive()
        {
            // "S" is sent with a trailing CR added by the base class.
            var response = SendAndReceive("S");
            var lines = StartParsingResult(response, firstLinePattern);
            if (lines == null)
            {
                throw new ApplicationException("Unable to get status: LC2 response '" + response + "'");
            }

            // Properties not found in the reply keep their previous values, so a reused instance
            // can report stale fields.
            foreach (var line in lines)
            {
                if (line.StartsWith("Monitor mode"))
                {
                    MonitorModeEnabled = line.Contains("enabled");
                    continue;
                }

                var m = Regex.Match(line, @"Scan interval: (\d+)");
                if (m.Success)
                {
                    // Scan interval is in samples per hour.
                    ScanInterval = int.Parse(m.Groups[1].Value);
                    continue;
                }

                m = Regex.Match(line, @"Log intervals\s*(\w+)");
                if (m.Success)
                {
                    LogIntervalsEnabled = m.Groups[1].Value == "enabled";
                    continue;
                }

                // Checked after the "Log intervals" match, which sees these lines first only if
                // they contain that phrase.
                if (line.Contains("Logging started"))
                {
                    IsLogging = true;
                    continue;
                }

                if (line.Contains("Logging stopped"))
                {
                    IsLogging = false;
                    continue;
                }

                m = Regex.Match(line, @"Logging will start at: (\d+:\d+:\d+)");
                if (m.Success)
                {
                    LoggingStartTime = m.Groups[1].Value;
                    continue;
                }

                m = Regex.Match(line, @"Logging will stop at: (\d+:\d+:\d+)");
                if (m.Success)
                {
                    LoggingStopTime = m.Groups[1].Value;
                    continue;
                }

                if (line.StartsWith("GT:"))
                {
                    Lc2DeviceType = DeviceType.LoggingTag;
                    continue;
                }

                if (line.Contains("4 Channel Multiplexer"))
                {
                    Lc2DeviceType = DeviceType.LC2Mux4CH;
                    continue;
                }

                if (line.Contains("16 Channel Multiplexer"))
                {
                    Lc2DeviceType = DeviceType.LC2Mux16CH;
                    continue;
                }
            }
        }
    }
}
