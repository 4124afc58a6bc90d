/*
 * Adds display settings to a series description: a name, units, decimal places for values and the
 * y axis, and default y-axis limits.
 */
using Agent.Core.Misc;

namespace GarveVio.Api.SeriesDescriptors
{
    public interface ISeriesDisplayDescription : ISeriesDescription
    {
        string DisplayName { get; set; }
        int? YAxisDisplayDecimalPlaces { get; set; }
        int? DisplayDecimalPlaces { get; set; }
        Units Units { get; set; }
        double? DefaultYAxisMax { get; set; }
        double? DefaultYAxisMin { get; set; }
    }
}
