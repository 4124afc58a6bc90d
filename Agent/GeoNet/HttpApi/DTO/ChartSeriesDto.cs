/*
 * Series chart payload that marks its Type as series and starts with an empty list of
 * per-assignment lines.
 */
using System.Collections.Generic;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class ChartSeriesDto : ChartBaseDto
    {
        public ChartSeriesDto()
        {
            Type = ChartDtoTypes.series;
            Data = new List<ChartLineDataDto>();
        }

        public List<ChartLineDataDto> Data { get; set; }
    }
}
