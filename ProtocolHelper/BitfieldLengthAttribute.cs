using System;

namespace ProtocolHelper
{
    /// <summary>
    /// Width in bits of a field of a bit-field struct; see PrimitiveConversion.ToLong.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class BitfieldLengthAttribute : Attribute
    {
        public BitfieldLengthAttribute(uint length)
        {
            Length = length;
        }

        public uint Length { get; }
    }
}
