/*
 * Describes the battery voltage series at value index 0, in volts, with one y-axis decimal, three
 * display decimals and no default y-axis bounds.
 */
namespace GarveVio.Api.SeriesDescriptors
{
    public class BatterySeriesDescription : SeriesDisplayDescription
    {
        #region Constructors

        public BatterySeriesDescription() : base("Battery", Calculation.Battery, "", 1, 3, Agent.Core.Misc.Units.V, null, null) { ValueIndex = 0; }

        public BatterySeriesDescription(string sensorKey) : this()
        {
            SensorKey = sensorKey;
        }
        #endregion
    }
}
