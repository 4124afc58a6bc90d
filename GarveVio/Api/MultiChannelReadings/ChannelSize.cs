/*
 * Enumerates double, full and half channel sizes, numbered zero upward.
 */
namespace GarveVio.Api.MultiChannelReadings
{
    public enum ChannelSize
    {
        Double = 0,
        Full = 1,
        Half = 2
    }
}
