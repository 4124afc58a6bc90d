/*
 * Bundles a channel's display description with its history points under an integer id.
 */
namespace Agent.GeoNet.HttpApi.DTO
{
    public class ChannelDescriptionAndHistoryDto
    {
        public int Id { get; set; }
        public ChannelDisplayDescriptionDto Description { get; set; }
        public PointDto[] History { get; set; }
    }
}
