using System;

namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// One converted value of one sensor at one time, stored per host by logger and sensor
    /// channel.
    /// </summary>
    public class Observation
    {
        public Guid HostId { get; set; }
        public DateTime Time { get; set; }
        public int? LoggerChannel { get; set; }
        public int? SensorChannel { get; set; }
        public double Value { get; set; }
    }
}
