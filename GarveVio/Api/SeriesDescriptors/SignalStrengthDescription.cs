/*
 * Describes the signal strength series in percent at value index 1, with whole-number display and
 * a default y-axis fixed from 0 to 100.
 */
namespace GarveVio.Api.SeriesDescriptors
{
    public class SignalStrengthDescription : SeriesDisplayDescription
    {
        #region Constructors
        public SignalStrengthDescription() : base("Signal Strength", Calculation.SignalStrength, "", null, 0, Agent.Core.Misc.Units.Percent, 100.0, 0.0) { ValueIndex = 1; }

        public SignalStrengthDescription(string sensorKey) : this() { ValueIndex = 1; SensorKey = sensorKey; }

        #endregion
    }
}
