using System;

namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// A live host of a sensor network that the polling service reads.
    /// </summary>
    public interface ISensorHostProxy<THost>
    {
        THost HostInfo { get; }

        /// <summary>
        /// Reads what the host has; firstHost is true for the first host of a poll.
        /// </summary>
        bool GetReading(bool firstHost);

        DateTime LastGoodCommunicationTime { get; }
    }
}
