/*
 * Enumerates three thermistor kinds, numbered zero to two.
 */
namespace GarveVio.Api.Converters
{
    public enum ThermistorType
    {
        Therm3000 = 0,
        Therm8200 = 1,
        Therm10000 = 2
    }
}
