/*
 * Describes the MEMS sensor temperature series with the MemsTherm id at value index 4, the same
 * index the AVW and sensor temperature series use.
 */
namespace GarveVio.Api.SeriesDescriptors
{

    public class MEMSTemperatureDescription : SeriesDisplayDescription
    {
        #region Constructors

        public MEMSTemperatureDescription() : base("MEMS Sensor Temperature", Calculation.MemsTherm, "", 1, 2, Agent.Core.Misc.Units.Unknown, null, null) { ValueIndex = 4; }

        public MEMSTemperatureDescription(string sensorKey) : this()
        {
            SensorKey = sensorKey;
        }

        #endregion
    }
}
