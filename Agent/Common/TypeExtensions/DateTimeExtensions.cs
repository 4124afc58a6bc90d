using System;

namespace Agent.Common.TypeExtensions
{
    public static class DateTimeExtensions
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Milliseconds since 1970-01-01, as JavaScript's Date counts them. The time is taken as it
        /// stands, without conversion between local and UTC.
        /// </summary>
        public static long GetJavascriptTicks(this DateTime dateTime)
        {
            return (dateTime.Ticks - Epoch.Ticks) / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// The UTC time that JavaScript milliseconds stand for.
        /// </summary>
        public static DateTime FromJavascriptTicks(this long javascriptTicks)
        {
            return Epoch.AddMilliseconds(javascriptTicks);
        }

        /// <summary>
        /// A new array holding the bytes of this one followed by value.
        /// </summary>
        public static byte[] Append(this byte[] bytes, byte value)
        {
            var result = new byte[bytes.Length + 1];
            bytes.CopyTo(result, 0);
            result[bytes.Length] = value;
            return result;
        }
    }
}
