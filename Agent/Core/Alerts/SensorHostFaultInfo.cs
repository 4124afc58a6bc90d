/*
 * Fault record built by alert checks, holding the alert type, generated and custom messages, alarm
 * flag and chart point; Severity orders four levels from Ok up to Critical.
 */
using System;

namespace Agent.Core.Alerts
{

    public enum Severity
    {
        Ok,
        Warning,
        Error,
        Critical
    };



    public class SensorHostFaultInfo : ISensorHostFaultInfo
    {
        public string Key { get; set; }
        public AlertType Type { get; set; }
        public bool IsAcknowledged { get; set; }
        public Severity SeverityLevel { get; set; }
        public string Message { get; set; }
        public string CustomMessage { get; set; }
        public double x { get; set; }
        public double? y { get; set; }
        public bool SoundAlarm { get; set; }
    }
}
