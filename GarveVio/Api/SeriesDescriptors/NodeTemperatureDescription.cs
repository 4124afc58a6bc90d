/*
 * Describes the logger temperature series in C units at value index 2, with one y-axis decimal and
 * two display decimals; the keyed constructor sets the sensor key.
 */
namespace GarveVio.Api.SeriesDescriptors
{
    public class NodeTemperatureDescription : SeriesDisplayDescription
    {
        #region Constructors

        public NodeTemperatureDescription() : base("Logger Temperature", Calculation.NodeTemp, "", 1, 2, Agent.Core.Misc.Units.C, null, null) { ValueIndex = 2; }

        public NodeTemperatureDescription(string sensorKey) : this()
        {
            SensorKey = sensorKey;
        }

        #endregion
    }
}
