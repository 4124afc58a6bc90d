using System;

namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// A stored sensor host (logger or network node).
    /// </summary>
    public interface ISensorHostInfo
    {
        Guid HostId { get; set; }
        Guid? ProjectId { get; set; }
        string Name { get; set; }
        string SerialNumber { get; }
        string HostType { get; set; }
        string HostSubType { get; set; }

        /// <summary>
        /// A DeviceType name.
        /// </summary>
        string DeviceType { get; set; }
        string Model { get; set; }
        ushort Version { get; set; }
        string TemplateName { get; set; }
        int MinChannel { get; set; }
        int MaxChannel { get; set; }
        DateTime LastSuccessfullPollTime { get; set; }
        DateTime LastGoodDataTime { get; set; }
        uint ReadingsAvailable { get; set; }
        long? StartSliderDate { get; set; }
        long? EndSliderDate { get; set; }

        DeviceType DeviceTypeAsEnum();
        bool IsLC2();
    }

    /// <summary>
    /// A logger reached by its own connection (a serial port name or host:port).
    /// </summary>
    public interface ILCSensorHostInfo : ISensorHostInfo
    {
        string Connection { get; set; }
    }
}
