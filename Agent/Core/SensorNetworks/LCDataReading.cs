using System;
using System.Collections.Generic;

namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// A reading of an LC logger: the array's time, voltages, logger temperature, the gage
    /// readings and the thermistors (°C); a missing value is null.
    /// </summary>
    public class LCDataReading : ISensorHostReading
    {
        public Guid HostId { get; set; }
        public uint ArrayNumber { get; set; }
        public DateTime Time { get; set; }
        public ushort Version { get; set; }
        public float? Battery { get; set; }
        public float? AuxBattery { get; set; }
        public float? LCTemperatureC { get; set; }
        public List<double?> Readings { get; set; } = new List<double?>();
        public List<float?> Thermistors { get; set; } = new List<float?>();

        public bool IsUsable()
        {
            return true;
        }
    }
}
