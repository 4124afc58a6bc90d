/*
 * Describes the polynomial output series in mE at value index 7 under the Reading id; only its
 * name and index separate it from the linear output series.
 */
namespace GarveVio.Api.SeriesDescriptors
{
    public class PolynomialOutputSeriesDescription : SeriesDisplayDescription
    {
        #region Constructors

        public PolynomialOutputSeriesDescription() : base("Poly Output", Calculation.Reading, "", null, 3, Agent.Core.Misc.Units.mE, null, null) { ValueIndex = 7; }

        public PolynomialOutputSeriesDescription(string sensorKey) : this()
        {
            SensorKey = sensorKey;
        }
        #endregion
    }
}
