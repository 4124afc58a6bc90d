/*
 * Describes the sensor temperature series with the Therm id at value index 4; the JSON converter
 * also maps the legacy text Thermistor to Therm.
 */
namespace GarveVio.Api.SeriesDescriptors
{
    public class SensorTemperatureDescription : SeriesDisplayDescription
    {
        #region Constructors

        public SensorTemperatureDescription() : base("Sensor Temperature", Calculation.Therm, "", 1, 2, Agent.Core.Misc.Units.Unknown, null, null) { ValueIndex = 4; }

        public SensorTemperatureDescription(string sensorKey):this()
        {
            SensorKey = sensorKey;
        }
        #endregion
    }
}
