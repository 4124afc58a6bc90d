/*
 * Flags each step between consecutive readings whose rate of change, in units per minute, falls
 * below the alert's Variable limit. Limit, label, message and units come from the alert settings
 * passed to the info constructor.
 */
using System;
using System.Collections.Generic;
using Agent.Common.TypeExtensions;
using Agent.Core.Misc;

namespace GarveVio.Api.Alerts
{
    public class MinSlopeAlertType : AlertType
    {
        private readonly string _displayName;

        public MinSlopeAlertType() : base("Min Slope", "{0}/minute")
        {
        }

        public MinSlopeAlertType(IGeoNetAlertInfo info)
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

            // Null readings are removed from the caller's own list, so the caller sees it
            // shortened and slopes span the nearest non-null neighbours.
            points.RemoveAll(x => x.Data == null);

            // Pairs are read in list order, so points must be sorted by time; a list of fewer than
            // two points yields no faults.
            for (int i = 1; i < points.Count; i++)
            {
                var diff = points[i].Data - points[i - 1].Data;
                var minutes = (points[i].TimeStamp - points[i - 1].TimeStamp).TotalMinutes;
                // Example: 9 at 10:00 and 3 at 10:03 give −6/3 = −2 per minute, which is below a
                // limit of −1, so a fault is placed at 10:03.
                var slope = diff/minutes;
                if (slope < Variable)
                {
                    var fault = new Fault()
                                    {
                                        IsAcknowledge = true,
                                        Message = string.Format("Minimum slope {0} {1} exceeded, slope is {2:f2}", Variable, UnitsExtensions.ToDisplayString(_units), slope),
                                        Type = _displayName,
                                        x = points[i].TimeStamp.GetJavascriptTicks(),
                                        y = points[i].Data
                                    };
                    faults.Add(fault);
                }
            }

            return faults;
        }
    }
}
