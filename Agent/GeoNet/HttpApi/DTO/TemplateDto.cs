/*
 * Pairs a template name with a host ID kept as text.
 */
namespace Agent.GeoNet.HttpApi.DTO
{
    public class TemplateDto
    {
        public string Name { get; set; }
		public string HostId { get; set; }
    }
}
