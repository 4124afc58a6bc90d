/*
 * Describes the boost series at value index 9; passing Unknown units makes the base constructor
 * leave Units unchanged.
 */
namespace GarveVio.Api.SeriesDescriptors
{
    public class BoostSeriesDescription : SeriesDisplayDescription
    {
        #region Constructors

        public BoostSeriesDescription() : base("Boost", Calculation.Boost, "", 0, 3, Agent.Core.Misc.Units.Unknown, null, null) { ValueIndex = 9; }

        #endregion
    }
}
