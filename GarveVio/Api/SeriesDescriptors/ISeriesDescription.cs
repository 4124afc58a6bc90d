using Newtonsoft.Json;

namespace GarveVio.Api.SeriesDescriptors
{
    public interface ISeriesDescription
    {
        /// <summary>
        /// Serialized through a custom converter rather than as a plain enum number.
        /// </summary>
        [JsonConverter(typeof(CalculationJsonConverter))]
        Calculation Id { get; }
        /// <summary>
        /// Unique key for the readings this series represents.
        /// </summary>
        string SensorKey { get; }
        /// <summary>
        /// In what spot should this be found in the reading array.
        /// </summary>
        int ValueIndex { get; set; }
        /// <summary>
        /// Hex color code, mostly relevant for graph lines
        /// </summary>
        string ColorCode { get; }
    }
}
