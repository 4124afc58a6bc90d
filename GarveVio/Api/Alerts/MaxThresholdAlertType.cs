/*
 * Flags each reading above the alert's Variable limit, one fault per reading. When a custom
 * message is set it replaces the default text.
 */
using System;
using System.Collections.Generic;
using Agent.Common.TypeExtensions;
using Agent.Core.Misc;

namespace GarveVio.Api.Alerts
{
    public class MaxThresholdAlertType : AlertType
    {
        private string _displayName;

        public MaxThresholdAlertType()
            : base("Max Threshold", "{0}")
        {
        }

        public MaxThresholdAlertType(IGeoNetAlertInfo info)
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

            foreach (DataPoint p in points)
            {
                // A null reading or a null limit makes the lifted comparison false, so that point
                // is skipped. Example: limit 10 with readings 8, 12 and null yields one fault, at
                // the 12 reading.
                if (p.Data > Variable)
                {
                    var fault = new Fault()
                                    {
                                        IsAcknowledge = true,
                                        Message = string.IsNullOrEmpty(_customMessage) ? String.Format("Value exceeds the maximum threshold of {0} {1}", Variable, UnitsExtensions.ToDisplayString(_units)) : _customMessage,
                                        Type = _displayName,
                                        x = p.TimeStamp.GetJavascriptTicks(),
                                        y = p.Data
                                    };
                    faults.Add(fault);
                }
            }

            Console.WriteLine("{0} faults", faults.Count);
            return faults;
        }
    }
}
