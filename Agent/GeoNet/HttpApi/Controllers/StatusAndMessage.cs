/*
 * Holds a status, a message and a network id, the id starting as Guid.Empty.
 */
using System;

namespace Agent.GeoNet.HttpApi.Controllers
{
    public class StatusAndMessage
    {
        public StatusAndMessage()
        {
            NetworkId = Guid.Empty;
        }
        public string Status { get; set; }
        public string Message { get; set; }
        public Guid NetworkId { get; set; }
    }
}
