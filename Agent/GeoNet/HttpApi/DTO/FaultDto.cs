/*
 * Client-facing form of a sensor-host fault, copied from SensorHostFaultInfo. Equality depends
 * only on the alert type and on the Y value rounded to three decimals.
 */
using Agent.Core.Alerts;
using Agent.Common.TypeExtensions;
using System;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class FaultDto : IEquatable<FaultDto>
    {
        public FaultDto()
        {
            
        }

        public FaultDto(SensorHostFaultInfo fault)
        {
            // AlertTrigger receives the fault's acknowledged flag.
            AlertTrigger = fault.IsAcknowledged;
            AlertType = fault.Type.ToString();
            Message = fault.Message;
            CustomMessage = fault.CustomMessage;
            X= fault.x;
            Y = fault.y;
            SoundAlarm = fault.SoundAlarm;
            // X is converted through FromJavascriptTicks and formatted with the current culture's
            // "d" short-date pattern; FaultTime repeats the same x value.
            DateString = DateTimeExtensions.FromJavascriptTicks((long)X).ToString("d");
            FaultTime = fault.x;
        }

        #region Properties
        public bool AlertTrigger { get; set; }
        public string Message { get; set; }
        public string CustomMessage { get; set; }
        public double X { get; set; }
        public double? Y { get; set; }
        public string AlertType { get; set; }
        public bool SoundAlarm { get; set; }
        public string DateString { get; set; }
        public double FaultTime { get; set; }
        #endregion Properties

        public bool Equals(FaultDto other)
        {
            if (other == null) return false;
            if (object.ReferenceEquals(this, other)) return true;
            if (AlertType.Equals(other.AlertType))
            {
                // If either Y is null, the two faults are equal only when both Y values are null.
                if (!Y.HasValue || !other.Y.HasValue) return Y.HasValue == other.Y.HasValue;
                // Example: 2.0001 and 2.0004 both round to 2.000, so they compare equal. 2.0004
                // and 2.0006 round to 2.000 and 2.001, so they differ. X and the messages are
                // ignored.
                return (Math.Round(Y.Value, 3)).Equals(Math.Round(other.Y.Value, 3));
            }
            else return false;
        }

        public override int GetHashCode()
        {
            // Equal faults can have slightly different raw Y values, so a field-based hash could
            // differ between them. Returning the same value for every instance keeps hashing
            // consistent with Equals.
            return 1;
        }
    }
}
