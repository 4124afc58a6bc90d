/*
 * Describes an AVW sensor temperature series at value index 4, with one y-axis decimal and two
 * display decimals; the keyed constructor replaces the default empty sensor key.
 */
namespace GarveVio.Api.SeriesDescriptors
{
    public class AVWTemperatureDescription : SeriesDisplayDescription
    {
        #region Constructors

        public AVWTemperatureDescription() : base("AVW Sensor Temperature", Calculation.AVWTherm, "", 1, 2, Agent.Core.Misc.Units.Unknown, null, null) { ValueIndex = 4; }

        public AVWTemperatureDescription(string sensorKey) : this()
        {
            SensorKey = sensorKey;
        }

        #endregion
    }
}
