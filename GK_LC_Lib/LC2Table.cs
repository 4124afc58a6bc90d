using Agent.Core.SensorNetworks;
using System;
using System.Collections.Generic;

namespace GK_LC_Lib
{
    /// <summary>
    /// A log interval is an entry in the log interval table.
    /// </summary>
    public class IntervalTableEntry
    {
        private UInt32 _intervalSeconds;
        private UInt32 _iterations;
        public UInt32 IntervalSeconds
        {
            get { return _intervalSeconds; }
            // Out-of-range values are clamped silently to 3..86400 seconds, not rejected.
            set { _intervalSeconds = Limit.Range(value, MinInterval, MaxInterval); }
        }
        public UInt32 Iterations
        {
            get { return _iterations; }
            set { _iterations = value; }
        }

        const UInt32 MaxInterval = 60 * 60 * 24; // one day in seconds
        const UInt32 MinInterval = 3;             // three seconds
    }

    /// <summary>
    /// Logging interval specification used for configuration
    /// </summary>
    public class LogInterval
    {
        public LogIntervalType Type { get; set; }

        private UInt32 _singleIntervalSeconds;
        public UInt32 SingleIntervalSeconds
        {
            get { return _singleIntervalSeconds; }
            set { _singleIntervalSeconds = Limit.Range(value, MinInterval, MaxInterval); }
        }

        public List<IntervalTableEntry> IntervalTable { get; set; }

        public LogInterval()
        {
            Type = LogIntervalType.Single;
            // This goes through the setter, so the default is clamped as well.
            SingleIntervalSeconds = 60;
            IntervalTable = new List<IntervalTableEntry>();
        }

        const UInt32 MaxInterval = 60*60*24; // one day in seconds
        const UInt32 MinInterval = 3;        // three seconds
    }

    /// <summary>Helper class to limit an input value to an intended range.</summary>
    public static class Limit {
        public static UInt32 Range(UInt32 value, UInt32 inclusiveMinimum, UInt32 inclusiveMaximum) {
            // This assumes inclusiveMinimum <= inclusiveMaximum. Otherwise a value below the
            // minimum returns the minimum even though that exceeds the maximum.
            return
                value < inclusiveMinimum ? inclusiveMinimum :
                value > inclusiveMaximum ? inclusiveMaximum : value;
        }
    }
}
