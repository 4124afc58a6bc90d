/*
 * Result record for one alert hit: message, rule label, flag and the x/y point; y may be null.
 */
using System;

namespace GarveVio.Api.Alerts
{
    public class Fault : IFault
    {
        public Fault() { }

        public bool IsAcknowledge { get; set; }
        public string Message { get; set; }
        public double x { get; set; }
        public double? y { get; set; }
        public string Type { get; set; }        
    }
}
