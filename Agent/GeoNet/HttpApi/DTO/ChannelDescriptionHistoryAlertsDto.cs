/*
 * Same bundle as the description-and-history DTO, plus the channel's faults as FaultDto entries.
 */
namespace Agent.GeoNet.HttpApi.DTO
{
    public class ChannelDescriptionHistoryAlertsDto
    {
        public int Id { get; set; }
        public ChannelDisplayDescriptionDto Description { get; set; }
        public PointDto[] History { get; set; }
        public FaultDto[] Alerts { get; set; }
    }
}
