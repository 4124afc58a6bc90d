using System;

namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// One stored reading of a host.
    /// </summary>
    public interface ISensorHostReading
    {
        Guid HostId { get; set; }
        DateTime Time { get; set; }
        uint ArrayNumber { get; }
        ushort Version { get; }

        /// <summary>
        /// False when the reading lacks what converting it needs.
        /// </summary>
        bool IsUsable();
    }
}
