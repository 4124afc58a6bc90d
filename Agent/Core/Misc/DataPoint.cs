/*
 * Holds one timestamped reading with an optional value and array number; since every field is a
 * value type, the copy constructor makes a fully independent copy.
 */
using System;

namespace Agent.Core.Misc
{
    public class DataPoint
    {
        public DateTime TimeStamp;
        public Nullable<double> Data;
        public UInt64 ReadingId;
        public Nullable<Int64> ArrayNumber;

        public DataPoint()
        { }

        public DataPoint(DataPoint dp)
        {
            TimeStamp = dp.TimeStamp;
            Data = dp.Data;
            ReadingId = dp.ReadingId;
            ArrayNumber = dp.ArrayNumber;
        }
    }    
}
