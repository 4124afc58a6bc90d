/*
 * Describes the frequency series in Hz at value index 3 under the Reading id; the keyed
 * constructor sets that same index again after chaining.
 */
namespace GarveVio.Api.SeriesDescriptors
{
    public class FrequencyDescription : SeriesDisplayDescription
    {
        #region Constructors

        public FrequencyDescription() : base("Frequency", Calculation.Reading, "", 1, 3, Agent.Core.Misc.Units.Hz, null, null) { ValueIndex = 3; }

        public FrequencyDescription(string sensorKey) : this()
        {
            SensorKey = sensorKey;
            ValueIndex = 3;
        }
        #endregion
    }
}
