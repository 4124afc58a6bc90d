/*
 * Describes the auxiliary battery series in volts at value index 5, with no fixed y-axis decimal
 * count and three display decimals; the keyed constructor sets the sensor key.
 */
namespace GarveVio.Api.SeriesDescriptors
{
    public class AuxilliaryBatterySeriesDescription : SeriesDisplayDescription
    {
        #region Constructors

        public AuxilliaryBatterySeriesDescription() : base("AuxBat", Calculation.AuxBat, "", null, 3, Agent.Core.Misc.Units.V, null, null) { ValueIndex = 5; }

        public AuxilliaryBatterySeriesDescription(string sensorKey) : this()
        {
            SensorKey = sensorKey;
        }

        #endregion
    }
}
