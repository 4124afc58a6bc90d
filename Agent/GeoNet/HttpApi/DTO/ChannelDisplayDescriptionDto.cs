/*
 * Flattens an ISeriesDisplayDescription into serializable fields for the client. The id becomes a
 * string, and the units are sent both as a numeric code and as display text. Abbreviation and
 * GroundElevation are not filled by the constructor and stay null unless the caller sets them.
 */
using GarveVio.Api.SeriesDescriptors;
using Agent.Core.Misc;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class ChannelDisplayDescriptionDto
    {
        public ChannelDisplayDescriptionDto()
        {

        }

        public ChannelDisplayDescriptionDto(ISeriesDisplayDescription displayDescription)
        {
            Id = displayDescription.Id.ToString();
            SensorKey = displayDescription.SensorKey;
            ValueIndex = displayDescription.ValueIndex;
            DisplayName = displayDescription.DisplayName;
            YAxisDisplayDecimalPlaces = displayDescription.YAxisDisplayDecimalPlaces;
            DisplayDecimalPlaces = displayDescription.DisplayDecimalPlaces;
            // The enum's integer value serves code that matches on units, and ToDisplayString's
            // text serves display; both come from the same Units value, so they always agree.
            Units = (int)displayDescription.Units;
            UnitsString = displayDescription.Units.ToDisplayString();
            DefaultYAxisMax = displayDescription.DefaultYAxisMax;
            DefaultYAxisMin = displayDescription.DefaultYAxisMin;
            ColorCode = displayDescription.ColorCode;
        }

        public string Id { get; set; }
        public string SensorKey { get; set; }
        public int ValueIndex { get; set; }
        public string DisplayName { get; set; }
        public string Abbreviation { get; set; }
        public string ColorCode { get; set; }
        public int? YAxisDisplayDecimalPlaces { get; set; }
        public int? DisplayDecimalPlaces { get; set; }
        public int Units { get; set; } 
        public string UnitsString { get; set; } 
        public double? GroundElevation { get; set; }
        public double? DefaultYAxisMax { get; set; }
        public double? DefaultYAxisMin { get; set; }
       
      }
}
