using System;
using GarveVio.Proxy.StorageClasses;

namespace GarveVio.Proxy
{
    /// <summary>
    /// What the supervisor last heard from one node of its network (or, with IsNetworkSupervisor,
    /// its own state).
    /// </summary>
    public class NodeStatus
    {
        public ulong NodeID { get; set; }
        public uint SerialNumber { get; set; }
        public byte SignalStrength { get; set; }
        public ushort BatteryVoltage { get; set; }
        public int Temperature { get; set; }
        public NodeInfoLocation InfoLocation { get; set; }
        public DateTime CollectionTime { get; set; }
        public ConfigInfo ConfigInfo { get; set; }
        public bool IsNetworkSupervisor { get; set; }
    }
}
