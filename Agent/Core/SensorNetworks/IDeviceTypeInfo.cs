namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// What a kind of logger can do, as offered when a host is configured.
    /// </summary>
    public interface IDeviceTypeInfo
    {
        string Type { get; set; }
        string Name { get; set; }
        int NumSensors { get; set; }
        int NumThermistors { get; set; }
        int MinScanSeconds { get; set; }
        int MaxScanSeconds { get; set; }
        int MaxIterations { get; set; }
    }
}
