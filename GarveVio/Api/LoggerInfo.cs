/*
 * Logger details with a comma-separated text form.
 */
using System;

namespace GarveVio.Api
{
    public class LoggerInfo
    {
        public string ErrorMessage { get; set; }
        public int SerialNumber { get; set; }
        public string Model { get; set; }
        public DateTime? ShipDate { get; set; }
        public int ChannelCount { get; set; }

        public override string ToString()
        {
            // Fields come in the order serial, model, channel count, ship date; a null ShipDate
            // gives an empty last field.
            return String.Format("{0},{1},{2},{3}", SerialNumber, Model, ChannelCount, ShipDate);
        }
    }
}
