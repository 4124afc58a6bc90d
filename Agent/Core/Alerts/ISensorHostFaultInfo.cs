/*
 * Contract for one recorded fault: acknowledgement flag, severity, key, message and a chart point
 * x, y.
 */
namespace Agent.Core.Alerts
{
    public interface ISensorHostFaultInfo
    {
        bool IsAcknowledged { get; set; }
        Severity SeverityLevel { get; set; }
        string Key { get; set; }
        string Message { get; set; }
        double x { get; set; }
        double? y { get; set; }
    }
}
