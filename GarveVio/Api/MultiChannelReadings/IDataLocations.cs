/*
 * Exposes, through a getter only, an implementer's list of raw data locations.
 */
using System.Collections.Generic;

namespace GarveVio.Api.MultiChannelReadings
{
    public interface IDataLocations
    {
        IList<RawDataLocation> DataLocations { get; }
    }
}
