/*
 * Chart point: NodeListingRecordDto sets x from a reading's timestamp and y from its data.
 */
namespace Agent.GeoNet.HttpApi.DTO
{
    public class PointDto
    {
        public double x { get; set; }
        public double? y { get; set; }
    }
}
