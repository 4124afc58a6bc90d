/*
 * Display record for a sensor or sensor collection, with its counts held as text.
 */
using System;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class SensorDisplayDto
    {
        public string DisplayName;
        public string Type;
        public string Count;
        public bool IsCollection;
        public string Id;
        public string AlertCount;
    }
}
