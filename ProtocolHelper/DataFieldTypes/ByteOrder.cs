namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>
    /// Names the bytes of a 32-bit value from the most significant (A) to the least significant
    /// (D). The number is the byte's index in the little-endian image that BitConverter gives, and
    /// also its shift in bytes, so 0x11223344 has A = 0x11 and D = 0x44.
    /// </summary>
    public enum ByteOrder
    {
        A = 3,
        B = 2,
        C = 1,
        D = 0
    }

    /// <summary>
    /// Order of the four bytes of a 32-bit value on the wire, named by the ByteOrder letters sent
    /// first to last. Several names stand for one order.
    /// </summary>
    public enum Int32ByteOrder
    {
        /// <summary>
        /// Most significant byte first.
        /// </summary>
        ABCD = 0,
        BigEndian = ABCD,
        Msb = ABCD,
        MSBF = ABCD,
        NoSwap = ABCD,

        /// <summary>
        /// Least significant byte first.
        /// </summary>
        DCBA = 1,
        LittleEndian = DCBA,
        Little = DCBA,

        /// <summary>
        /// Low word first, each word most significant byte first.
        /// </summary>
        CDAB = 2,
        HighByteFirstReverseWords = CDAB,
        LowFirstHighSecond = CDAB,
        SBE = CDAB,
        OriginalOtherByteOrder = CDAB,

        /// <summary>
        /// High word first, each word least significant byte first.
        /// </summary>
        BADC = 3,
        LittleEndianWordSwappedBytes = BADC
    }

    /// <summary>
    /// Expands an Int32ByteOrder into the bytes sent first to last.
    /// </summary>
    public static class Int32ByteOrderExtensions
    {
        public static ByteOrder[] GetByteOrders(this Int32ByteOrder order)
        {
            switch (order)
            {
                case Int32ByteOrder.DCBA:
                    return new[] { ByteOrder.D, ByteOrder.C, ByteOrder.B, ByteOrder.A };
                case Int32ByteOrder.CDAB:
                    return new[] { ByteOrder.C, ByteOrder.D, ByteOrder.A, ByteOrder.B };
                case Int32ByteOrder.BADC:
                    return new[] { ByteOrder.B, ByteOrder.A, ByteOrder.D, ByteOrder.C };
                default:
                    return new[] { ByteOrder.A, ByteOrder.B, ByteOrder.C, ByteOrder.D };
            }
        }
    }
}
