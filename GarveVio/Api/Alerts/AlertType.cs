/*
 * Base for the alert rules: each subclass overrides CheckFaults to scan a list of data points and
 * return one Fault per violation, while this default returns an empty list. The five static fields
 * are shared template instances built with the parameterless constructors, which set only a
 * display name and an equation pattern. Opt-in JSON writes only the members marked JsonProperty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Agent.Core.Misc;

namespace GarveVio.Api.Alerts
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AlertType : GeoNetAlertInfo
    {
        [JsonProperty]
        public readonly string _displayName;

        [JsonProperty]
        public readonly string _displayEquation;

        [JsonProperty]
        public Units _units;

        protected string _customMessage;

        public static readonly AlertType MinThreshold = new MinThresholdAlertType();
        public static readonly AlertType MaxThreshold = new MaxThresholdAlertType();
        public static readonly AlertType MinSlope = new MinSlopeAlertType();
        public static readonly AlertType MaxSlope = new MaxSlopeAlertType();
        public static readonly AlertType OldData = new OldDataAlertType();

        public virtual List<Fault> CheckFaults(List<DataPoint> points)
        {
            return new List<Fault>();
        }

        protected AlertType() : this("", "")
        {
        }

        protected AlertType(string displayName, string displayEquation)
        {
            _displayName = displayName;
            _displayEquation = displayEquation;
        }
    }
}
