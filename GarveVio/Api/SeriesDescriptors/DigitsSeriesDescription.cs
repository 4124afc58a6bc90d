/*
 * Describes the raw digits reading series at value index 6; it shares the Reading id with the
 * frequency and output series and differs from them by index.
 */
namespace GarveVio.Api.SeriesDescriptors
{
    public class DigitsSeriesDescription : SeriesDisplayDescription
    {
        #region Constructors

        public DigitsSeriesDescription() : base("Digits", Calculation.Reading, "", null, 3, Agent.Core.Misc.Units.digits, null, null) { ValueIndex = 6; }

        public DigitsSeriesDescription(string sensorKey) : this()
        {
            SensorKey = sensorKey;
        }

        #endregion
    }
}
