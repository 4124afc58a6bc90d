/*
 * Maps a geographic point as lat and lng doubles with an accuracy in meters; a missing key leaves
 * 0.
 */
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class LocationGeo
    {
        [JsonProperty("lat")]
        public double Lat { get; set; }

        [JsonProperty("lng")]
        public double Lng { get; set; }

        [JsonProperty("accuracyMeters")]
        public double AccuracyMeters { get; set; }
    }
}
