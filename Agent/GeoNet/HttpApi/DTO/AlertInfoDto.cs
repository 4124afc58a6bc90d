/*
 * Carries one sensor-host alert setting across the HTTP API in both directions. The constructor
 * copies an ISensorHostAlertInfo into settable properties, and ToAlertInfo builds a
 * SensorHostAlertInfo back from them. A null custom message or display equation becomes an empty
 * string on the way in.
 */
using System;
using Agent.Core.Alerts;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class AlertInfoDto
    {
        public AlertInfoDto() { }

        public AlertInfoDto(ISensorHostAlertInfo info)
        {
            Type = info.Type;
            SensorInfoId = info.SensorInfoId;
            AlertInfoId = info.AlertInfoId;
            Value = info.Value;
            CustomMessage = info.CustomMessage ?? string.Empty;
            DisplayName = info.DisplayName;
            Equation = info.DisplayEquation ?? string.Empty;
            SoundAlarm = info.SoundAlarm;
        }

        #region Properties

        public Guid SensorInfoId { get;  set; }
        public Guid AlertInfoId { get;  set; }
        /// <summary>
        /// Timestamp and Unit are neither filled by the constructor nor passed on by ToAlertInfo,
        /// so they hold only what a caller sets directly.
        /// </summary>
        public DateTime Timestamp { get; set; }
        public AlertType Type { get;  set; }
        public double? Value { get; set; }
        public string CustomMessage { get; set; }
        public string DisplayName { get; set; }
        public string Equation { get; set; }
        public string Unit { get; set; }
        public bool SoundAlarm { get; set; }

        /// <summary>
        /// The strings go back as held, so text emptied by the constructor comes back as an empty
        /// string rather than null.
        /// </summary>
        public SensorHostAlertInfo ToAlertInfo()
        {
            return new SensorHostAlertInfo
                {
                    SensorInfoId = SensorInfoId,
                    AlertInfoId = AlertInfoId,
                    Type = Type,
                    Value = Value,
                    CustomMessage = CustomMessage,
                    DisplayName = DisplayName,
                    DisplayEquation = Equation,
                    SoundAlarm = SoundAlarm
                };
        }

        #endregion Properties
    }
}
