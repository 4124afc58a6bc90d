/*
 * Contract for one alert rule on a sensor: its type, threshold Value, display texts, custom
 * message, alarm flag and two optional bookmarks, plus CheckFaults, which turns data points into
 * faults.
 */
using System;
using System.Collections.Generic;
using Agent.Core.Misc;

namespace Agent.Core.Alerts
{
    public interface ISensorHostAlertInfo
    {
        string DisplayName { get; set; }
        string DisplayEquation { get; set; }
        AlertType Type { get; set; }
    
        Guid SensorInfoId { get; set; }
        Guid AlertInfoId { get; set; }
        double? Value { get; set; }
        string CustomMessage { get; set; }
        DateTime? Bookmark { get; set; }
        DateTime? AckBookmark { get; set; }

        List<SensorHostFaultInfo> CheckFaults(Units units, List<DataPoint> points);
        bool SoundAlarm { get; set; }
    }
}
