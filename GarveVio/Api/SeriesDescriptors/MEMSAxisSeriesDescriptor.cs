/*
 * Describes a MEMS angle series in degrees at value index 10; unlike the other descriptors, its
 * default sensor key is null rather than empty.
 */
namespace GarveVio.Api.SeriesDescriptors
{
    public class MEMSAxisSeriesDescriptor : SeriesDisplayDescription
    {
        #region Constructors

        public MEMSAxisSeriesDescriptor() : base("Angle", Calculation.Angle, null, 2, 3, Agent.Core.Misc.Units.deg, null, null) { ValueIndex = 10; }

        /// <summary>
        /// Copies only the sensor key, display name and Id from sdd, so decimals, units and the
        /// index stay at the angle defaults; a null sdd throws while the chained call reads
        /// sdd.SensorKey.
        /// </summary>
        public MEMSAxisSeriesDescriptor(SeriesDisplayDescription sdd) : this(sdd.SensorKey)
        {
            DisplayName = sdd.DisplayName;
            Id = sdd.Id;
        }
        public MEMSAxisSeriesDescriptor(string sensorKey) : this() { SensorKey = sensorKey; }

        #endregion
    }
}
