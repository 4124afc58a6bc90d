using System;
using System.Collections.Generic;

namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// When a job (download, export) runs: every Interval Frequency units from BaseTime, or at
    /// ScheduledTimes ("H:MM") each day. LastCompletionTime is the last time it ran.
    /// </summary>
    public class Schedule
    {
        public bool ScheduleEnabled { get; set; }
        public ScheduleType? ScheduleType { get; set; }
        public uint? Interval { get; set; }
        public Frequency? Frequency { get; set; }
        public DateTime BaseTime { get; set; }
        public DateTime LastCompletionTime { get; set; }
        public List<string> ScheduledTimes { get; set; }
    }

    /// <summary>
    /// Kind of schedule; zero is no valid kind. Names that mean the same kind share its value.
    /// </summary>
    public enum ScheduleType
    {
        INTERVAL = 1,
        Interval = INTERVAL,
        DETERMINISTIC = 2,
        Once = 3
    }

    /// <summary>
    /// Unit of a schedule interval; zero is no valid unit. Names that mean the same unit share
    /// its value.
    /// </summary>
    public enum Frequency
    {
        MINUTE = 1,
        Minutes = MINUTE,
        HOUR = 2,
        Hourly = HOUR,
        DAY = 3,
        WEEK = 4,
        MONTH = 5
    }
}
