/*
 * Holds one alert as plain settable data: the sensor and alert definition it belongs to, when it
 * happened, an optional value, a message and its type.
 */
using System;
using GarveVio.Api.Alerts;

namespace GarveVio.Api
{
    public class GeoNetAlertInfo : IGeoNetAlertInfo
    {
        public GeoNetAlertInfo()
        {
        }

        public Guid SensorInfoId { get; set; }
        public Guid AlertInfoId { get; set; }
        public DateTime Timestamp { get; set; }
        public double? Variable { get; set; }
        public string CustomMessage { get; set; }
        public AlertType Type { get; set; }
    }
}
