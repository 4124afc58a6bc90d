/*
 * Pack takes the float's little-endian BitConverter image and writes its bytes in the wire order
 * from GetByteOrders. UnPack puts each wire byte back at its index and then rebuilds the float.
 */
using System;

namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>
    /// A 32-bit float whose four bytes follow the given order.
    /// </summary>
    public class FloatOrderField : DataFieldBase<float>
    {
        private readonly ByteOrder[] _orders;

        public FloatOrderField(Int32ByteOrder order)
        {
            // True only for the two orders that send the high word (A, B) first; Pack and UnPack
            // follow _orders alone.
            BigEndian = order == Int32ByteOrder.ABCD || order == Int32ByteOrder.BADC;
            _orders = order.GetByteOrders();
        }

        public override uint Length => 4;

        public override void Pack(byte[] array, ref uint offset)
        {
            var bytes = BitConverter.GetBytes(Value);
            // With CDAB, 1.0f (0x3F800000) goes out as 00 00 3F 80.
            foreach (var index in _orders)
                array[offset++] = bytes[(int)index];
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            var bytes = new byte[4];
            foreach (var index in _orders)
                bytes[(int)index] = array[offset++];
            Value = BitConverter.ToSingle(bytes, 0);
        }
    }
}
