/*
 * Reports gaps in data flow: each interval between consecutive readings longer than Variable
 * minutes, plus staleness of the newest reading measured against the current UTC time. An empty
 * list yields a single fault stamped now with no y value. Points are taken in list order, so they
 * must be sorted by time for both the gap check and the last-reading check to hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Common.TypeExtensions;
using Agent.Core.Misc;

namespace GarveVio.Api.Alerts
{
    public class OldDataAlertType : AlertType
    {
        private readonly string _displayName;

        public OldDataAlertType()
            : base("Old Data", "minute")
        {
        }

        public OldDataAlertType(IGeoNetAlertInfo info)
        {
            Variable = info.Variable;
            Timestamp = info.Timestamp;
            _displayName = info.Type._displayName;
            _customMessage = info.CustomMessage;
            _units = info.Type._units;
        }

        public override List<Fault> CheckFaults(List<DataPoint> points)
        {
            var faults = new List<Fault>();
            // Example with Variable 30: readings at 10:00 and 10:45 form a 45-minute gap, so a
            // fault is placed at 10:45 carrying that reading's value.
            for (int i = 1; i < points.Count; i++)
            {
                var minutes = (points[i].TimeStamp - points[i - 1].TimeStamp).TotalMinutes;
                if (minutes > Variable)
                {
                    var fault = new Fault()
                                    {
                                        IsAcknowledge = true,
                                        Message = String.Format("Data is older than {0} minutes", Variable),
                                        Type = _displayName,
                                        x = points[i].TimeStamp.GetJavascriptTicks(),
                                        y = points[i].Data
                                    };
                    faults.Add(fault);
                }
            }
            // Timestamps are compared against UtcNow, so they must be
            // in UTC.
            if (points.Count == 0)
            {
                // With no readings there is nothing to measure from, so the data counts as stale
                // outright. y stays null, and the early return keeps points.Last() from throwing
                // on an empty list.
                faults.Add(new Fault()
                               {
                                   IsAcknowledge = true,
                                   Message = String.Format("Data is older than {0} minutes", Variable),
                                   Type = _displayName,
                                   x = DateTime.UtcNow.GetJavascriptTicks()
                               });
                return faults;
            }
            // Continuing the example, if now is 11:40 the last reading is 55 minutes old, so a
            // second fault is stamped now and carries the 10:45 value.
            var previous = points.Last();
            var minutesSinceLastRead = (DateTime.UtcNow - previous.TimeStamp).TotalMinutes;
            if (minutesSinceLastRead > Variable)
            {
                var fault = new Fault()
                                {
                                    IsAcknowledge = true,
                                    Message = String.Format("Data is older than {0} minutes", Variable),
                                    Type = _displayName,
                                    x = DateTime.UtcNow.GetJavascriptTicks(),
                                    y = previous.Data
                                };
                faults.Add(fault);
            }
            return faults;
        }
    }
}
