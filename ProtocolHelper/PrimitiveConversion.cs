using System;
using System.Linq;
using System.Reflection;

namespace ProtocolHelper
{
    public static class PrimitiveConversion
    {
        /// <summary>
        /// Packs the fields of a bit-field struct that carry BitfieldLengthAttribute into one
        /// number, the first declared field in the lowest bits. Each value is cut to its width.
        /// </summary>
        public static long ToLong<T>(this T s) where T : struct
        {
            long result = 0;
            var shift = 0;
            var fields = typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                  .OrderBy(f => f.MetadataToken);
            foreach (var field in fields)
            {
                var attribute = field.GetCustomAttribute<BitfieldLengthAttribute>();
                if (attribute == null)
                    continue;

                var mask = (1L << (int)attribute.Length) - 1;
                result |= (Convert.ToInt64(field.GetValue(s)) & mask) << shift;
                shift += (int)attribute.Length;
            }
            return result;
        }
    }
}
