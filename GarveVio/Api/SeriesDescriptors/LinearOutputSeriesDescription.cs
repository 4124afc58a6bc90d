/*
 * Describes the linear output series in mE at value index 8 under the Reading id, with no fixed
 * y-axis decimals and three display decimals.
 */
namespace GarveVio.Api.SeriesDescriptors
{
    public class LinearOutputSeriesDescription : SeriesDisplayDescription
    {
        #region Constructors

        public LinearOutputSeriesDescription() : base("Linear Output", Calculation.Reading, "", null, 3, Agent.Core.Misc.Units.mE, null, null) { ValueIndex = 8; }

        public LinearOutputSeriesDescription(string sensorKey) : this()
        {
            SensorKey = sensorKey;
            ValueIndex = 8;
        }
        #endregion
    }
}
