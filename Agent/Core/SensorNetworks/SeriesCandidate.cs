using System;

namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// A time at which observations were recorded, with the number of sensors that recorded one.
    /// </summary>
    public class SeriesCandidate
    {
        public DateTime TimeStamp { get; set; }
        public int NumberOfSensors { get; set; }
    }
}
