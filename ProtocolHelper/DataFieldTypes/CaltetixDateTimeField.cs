/*
 * Packs a DateTime into six raw binary bytes in a fixed order and unpacks them back. Every part is
 * range-checked before the DateTime is built, so bad bytes give DateTime.MinValue instead of an
 * exception.
 */
using System;

namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>
    /// A node's clock time in 6 bytes: minute, second, day, hour, year - 2000, month (binary).
    /// Bytes that make no date (e.g. erased memory, all 0xFF) unpack as DateTime.MinValue.
    /// </summary>
    public class CaltetixDateTimeField : DataFieldBase<DateTime>
    {
        public CaltetixDateTimeField()
        {
        }

        public CaltetixDateTimeField(DateTime value)
        {
            Value = value;
        }

        public override uint Length => 6;

        public override void Pack(byte[] array, ref uint offset)
        {
            array[offset++] = (byte)Value.Minute;
            array[offset++] = (byte)Value.Second;
            array[offset++] = (byte)Value.Day;
            array[offset++] = (byte)Value.Hour;
            // The year is kept as an offset from 2000 in one byte, so unpacking covers the years
            // 2000 to 2255.
            array[offset++] = (byte)(Value.Year - 2000);
            array[offset++] = (byte)Value.Month;
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            int minute = array[offset++];
            int second = array[offset++];
            int day = array[offset++];
            int hour = array[offset++];
            var year = 2000 + array[offset++];
            int month = array[offset++];

            // The month test comes before DaysInMonth and || stops at the first failure, so a
            // month of 0 or 13 never reaches DaysInMonth, which would throw; all-0xFF bytes fail
            // on the month.
            if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) || hour > 23 || minute > 59 || second > 59)
            {
                Value = DateTime.MinValue;
                return;
            }
            Value = new DateTime(year, month, day, hour, minute, second);
        }
    }
}
