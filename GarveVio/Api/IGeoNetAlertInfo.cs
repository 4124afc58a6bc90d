/*
 * Stored alert settings for one sensor: its limit, custom message and the AlertType template to
 * copy from.
 */
namespace GarveVio.Api
{
    using System;

    using GarveVio.Api.Alerts;

    public interface IGeoNetAlertInfo
    {
        Guid SensorInfoId { get; set; }
        Guid AlertInfoId { get; set; }
        DateTime Timestamp { get; set; }
        double? Variable { get; set; }
        string CustomMessage { get; set; }
        AlertType Type { get; set; }
    }
}
