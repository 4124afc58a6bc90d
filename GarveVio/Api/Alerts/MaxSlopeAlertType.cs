/*
 * Flags each step between consecutive readings whose rate of change, in units per minute, rises
 * above the alert's Variable limit. It is built either as the shared template or from stored alert
 * settings, whose limit, label, message and units it copies.
 */
using System;
using System.Collections.Generic;
using Agent.Common.TypeExtensions;
using Agent.Core.Misc;

namespace GarveVio.Api.Alerts
{
    public class MaxSlopeAlertType : AlertType
    {
        private readonly string _displayName;

        public MaxSlopeAlertType()
            : base("Max Slope", "{0}/minute")
        {
        }

        public MaxSlopeAlertType(IGeoNetAlertInfo info)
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

            // Null readings are removed from the caller's own list, so slopes span the nearest
            // non-null neighbours and the caller sees the list shortened.
            points.RemoveAll(x => x.Data == null);

            // Pairs are taken in list order, so points should be sorted by time; fewer than two
            // points give no faults.
            for (int i = 1; i < points.Count; i++)
            {
                var diff = points[i].Data - points[i - 1].Data;
                var minutes = (points[i].TimeStamp - points[i - 1].TimeStamp).TotalMinutes;
                // Example: 5 at 10:00 and 9 at 10:02 give 4/2 = 2 per minute, which is a fault at
                // 10:02 with a limit of 1.5. Equal timestamps make minutes zero and the slope
                // infinite or NaN; a null limit never fires.
                var slope = diff / minutes;
                if (slope > Variable)
                {
                    var fault = new Fault()
                                    {
                                        IsAcknowledge = true,
                                        Message = String.Format("Maximum slope {0} {1} exceeded, slope is {2:f2}", Variable, UnitsExtensions.ToDisplayString(_units), slope),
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
