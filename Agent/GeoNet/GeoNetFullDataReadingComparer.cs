/*
 * Equality comparer that treats two full-data readings as equal when their Time values match.
 */
using GarveVio.Proxy.StorageClasses;
using System.Collections.Generic;

namespace Agent.GeoNet
{
    public class GeoNetFullDataReadingComparer : IEqualityComparer<GeoNetFullDataReading>
    {
        public bool Equals(GeoNetFullDataReading x, GeoNetFullDataReading y)
        {
            return (x.Time == y.Time);
        }
        public int GetHashCode(GeoNetFullDataReading obj)
        {
            // A constant hash keeps equal Times hashing equally, but puts every reading in one
            // bucket.
            return 1;
        }
    }
}
