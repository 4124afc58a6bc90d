/*
 * Holds one alert rule for a sensor and checks it against a list of data points. InstantiateByType
 * resets an instance for a chosen type. CheckFaults skips points with no reading and, by Type,
 * tests each reading, each consecutive pair's slope, or the newest reading's age against Value.
 * Each hit goes through AddFault, which copies the rule's custom message and alarm flag into a new
 * fault; the faults are returned, not stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Common.TypeExtensions;
using Agent.Core.Misc;

namespace Agent.Core.Alerts
{
    public enum AlertType
    {
        MaxThreshold,
        MinThreshold,
        MaxSlope,
        MinSlope,
        OldData
    }

    public class SensorHostAlertInfo : ISensorHostAlertInfo
    {
        public string DisplayName { get; set; }
        public string DisplayEquation { get; set; }
        public AlertType Type { get; set; }
        public Guid SensorInfoId { get; set; }
        public Guid AlertInfoId { get; set; }
        public double? Value { get; set; }
        public string CustomMessage { get; set; }
        public DateTime? Bookmark { get; set; }
        public DateTime? AckBookmark { get; set; }
        public bool SoundAlarm { get; set; }

        /// <summary>
        /// Overwrites this instance's ids, Value and display fields for the given type and returns
        /// the same object, so the call can be chained after construction; a type outside the five
        /// cases keeps its earlier display texts.
        /// </summary>
        public SensorHostAlertInfo InstantiateByType(AlertType type)
        {
            SensorInfoId = new Guid();
            AlertInfoId = Guid.NewGuid();
            Type = type;
            // Value starts at 0, not null, so CheckFaults evaluates a new rule straight away.
            Value = 0;

            switch (type)
            {
                case AlertType.MaxThreshold:
                    DisplayName = "Max Threshold";
                    DisplayEquation = "{0}";
                    break;
                case AlertType.MinThreshold:
                    DisplayName = "Min Threshold";
                    DisplayEquation = "{0}";
                    break;
                case AlertType.MaxSlope:
                    DisplayName = "Max Slope";
                    DisplayEquation = "{0}/minute";
                    break;
                case AlertType.MinSlope:
                    DisplayName = "Min Slope";
                    DisplayEquation = "{0}/minute";
                    break;
                case AlertType.OldData:
                    DisplayName = "Old Data";
                    DisplayEquation = "Minutes";
                    break;
            }
            return this;
        }

        /// <summary>
        /// Returns an empty list when Value is null; threshold checks use strict comparison, so a
        /// reading equal to Value raises nothing.
        /// </summary>
        public List<SensorHostFaultInfo> CheckFaults(Units units, List<DataPoint> points)
        {
            var faults = new List<SensorHostFaultInfo>();
            if (Value == null) return faults;

            switch (Type)
            {
                case AlertType.MaxThreshold:
                    foreach (var p in points.Where(p => p.Data != null))
                    {
                        if (p.Data > Value)
                            AddFault(p, faults, string.Format("Value exceeds the maximum threshold of {0} {1}",Value, units.ToDisplayString()), Type); 
                    }
                    break;

                case AlertType.MinThreshold:
                    foreach (var p in points.Where(p => p.Data != null))
                    {
                        if (p.Data < Value)
                            AddFault(p, faults, string.Format("Value below the minimum threshold of {0} {1}", Value, units.ToDisplayString()), Type);
                    }
                    break;

                // Slope is taken between consecutive non-null points in list order, and the fault
                // is tied to the later point: 2.0 then 5.0 two minutes later gives 1.5 per minute,
                // which exceeds a Value of 1.
                case AlertType.MaxSlope:
                    DataPoint prev = null;
                    foreach (var p in points.Where(p => p.Data != null))
                    {
                        if (prev != null)
                        {
                            var slope = Slope(prev, p);
                            if (slope > Value)
                                AddFault(p, faults, string.Format("Maximum slope of {0:f4} {1} exceeded, slope is {2:f4}", Value, units.ToDisplayString(), slope), Type);
                        }
                        prev = p;
                    }
                    break;

                case AlertType.MinSlope:
                    prev = null;
                    foreach (var p in points.Where(p => p.Data != null))
                    {
                        if (prev != null)
                        {
                            var slope = Slope(prev, p);
                            if (slope < Value)
                                AddFault(p, faults, string.Format("Minimum slope of {0:f4} {1} exceeded, slope is {2:f4}", Value, units.ToDisplayString(), slope), Type);
                        }
                        prev = p;
                    }
                    break;
                
                // Only the last non-null point in list order is checked, so this yields at most
                // one fault: with Value 10, a final reading 15 minutes old is past the cutoff and
                // raises one.
                case AlertType.OldData:
                    var staleTime = StaleTime((double) Value);
                    for (int i = points.Count - 1; i >= 0; i--)
                    {
                        if (points[i].Data != null)
                        {
                            if (points[i].TimeStamp < staleTime)
                            {
                                AddFault(points[i], faults, string.Format("Data is older than {0} minutes", Value), Type);
                            }
                            break;
                        }
                    }
                    break;

            }

            return faults;
        }

        /// <summary>
        /// Cutoff instant taken from the current UTC time; a point is stale when its TimeStamp is
        /// earlier, so point timestamps need to be UTC.
        /// </summary>
        public static DateTime StaleTime(double minutesOld)
        {
            return DateTime.UtcNow.AddMinutes(-minutesOld);
        }



        private static double? Slope(DataPoint point1, DataPoint point2)
        {
            double? rise = point2.Data - point1.Data;
            // The run is an absolute number of minutes, so the slope's sign comes only from the
            // change in Data.
            double run = Math.Abs((point2.TimeStamp - point1.TimeStamp).TotalMinutes);
            return rise / run;
        }

        private void AddFault(DataPoint point, List<SensorHostFaultInfo> faults, string message, AlertType alertType)
        {
            // Each fault is created already acknowledged; Key and SeverityLevel are not set here,
            // so they keep their defaults.
            var info = new SensorHostFaultInfo
            {
                Type = alertType,
                IsAcknowledged = true,
                Message = message,
                CustomMessage = CustomMessage,
                x = point.TimeStamp.GetJavascriptTicks(),
                y = point.Data,
                SoundAlarm = SoundAlarm
            };
            faults.Add(info);
        }

    }
}
