/*
 * Pack writes a uint byte by byte in the order from GetByteOrders, shifting right by eight times
 * each ByteOrder value. UnPack shifts each byte back into place and ORs it in.
 */
namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>
    /// An unsigned 32-bit value whose four bytes follow the given order.
    /// </summary>
    public class LongDataField : DataFieldBase<uint>
    {
        private readonly ByteOrder[] _orders;

        public LongDataField(Int32ByteOrder order)
        {
            // Only reports whether the high word goes first (ABCD, BADC); packing follows _orders.
            BigEndian = order == Int32ByteOrder.ABCD || order == Int32ByteOrder.BADC;
            _orders = order.GetByteOrders();
        }

        public override uint Length => 4;

        public override void Pack(byte[] array, ref uint offset)
        {
            // For example, 0x11223344 with CDAB goes out as 33 44 11 22.
            foreach (var index in _orders)
                array[offset++] = (byte)(Value >> (8 * (int)index));
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            uint value = 0;
            foreach (var index in _orders)
                value |= (uint)array[offset++] << (8 * (int)index);
            Value = value;
        }
    }
}
