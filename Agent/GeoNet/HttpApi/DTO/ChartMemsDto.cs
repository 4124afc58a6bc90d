/*
 * MEMS chart payload. The constructor sets Type to mems, which the converter and clients key on.
 * It also starts both unit strings and both lists empty.
 */
using System.Collections.Generic;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class ChartMemsDto : ChartBaseDto
    {
        public ChartMemsDto()
        {
            Type = ChartDtoTypes.mems;
            UnitsString = "";
            SensorUnitsString = "";
            Data = new List<MemsLineDataDto>();
            ElevationFaults = new List<MemsElevationFaultsDto>();
        }

        public string UnitsString { get; set; }
        public string SensorUnitsString { get; set; }
        public double? groundElevation { get; set; }
        public List<MemsLineDataDto> Data { get; set; }
        public List<MemsElevationFaultsDto> ElevationFaults { get; set; }
    }
}
