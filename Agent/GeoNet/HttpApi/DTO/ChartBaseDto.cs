/*
 * Base for chart payloads; Type is serialized as the enum name, and ChartDtoConverter reads that
 * name to choose the subclass.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class ChartBaseDto
    {
        [JsonConverter(typeof (StringEnumConverter))]
        public ChartDtoTypes Type { get; set; }

        public ChartWithSensorsDto ChartWithSensors { get; set; }
    }
}
