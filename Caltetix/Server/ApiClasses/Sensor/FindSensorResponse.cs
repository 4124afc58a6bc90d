/*
 * Maps the findSensors reply, whose result is a plain list of strings.
 */
using System.Collections.Generic;

namespace Caltetix.Server.ApiClasses.Sensor
{
    public class FindSensorResponse
    {
        public string jsonrpc { get; set; }
        public int id { get; set; }
        public List<string> result { get; set; }
    }
}
