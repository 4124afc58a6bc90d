/*
 * Holds an unsigned 32-bit value packed in one of four byte orders from Int32ByteOrder.
 * GetByteOrder lists the ByteOrder positions in wire order. Pack extracts the byte at each
 * position by shifting Value, and UnPack shifts each incoming byte back into its position and sums
 * the results. Pack first re-reads SettingValue when it differs from DisplayValue, so an edited
 * setting is sent without calling Update.
 */
using System.Collections.Generic;
using ProtocolHelper.DataFieldTypes;

namespace Modbus.Registers
{
    public class LongRegister : RegisterBase
    {
        public LongRegister()
        {
        }

        public LongRegister(Int32ByteOrder order, ushort address, string name, string description)
            : this(order)
        {
            RegisterAddress = address;
            Name = name;
            Description = description;
        }

        public LongRegister(Int32ByteOrder order)
        {
            BigEndian = order == Int32ByteOrder.ABCD || order == Int32ByteOrder.BADC;
            _order = order;
        }

        public uint _value;
        private readonly Int32ByteOrder _order;

        public uint Value
        {
            get => _value;
            set => _value = value;
        }

        public override uint Length => 4;

        /// <summary>
        /// ByteOrder A (3) is the most significant byte. Example: for 0x11223344, A is 0x11 and D
        /// is 0x44.
        /// </summary>
        private byte IndexFromValue(ByteOrder index)
        {
            // For example, with CDAB the value 0x11223344 packs as 33 44 11 22.
            return (byte)((Value >> (8 * (int)index)) & 0xFF);
        }

        private uint ValueFromIndex(ByteOrder index, byte[] array, ref uint offset)
        {
            // Multiplication binds tighter than the shift, so the byte moves by index times 8
            // bits. The uint cast keeps the bit pattern of the negative int that a byte of 0x80 or
            // more gives when shifted by 24.
            return (uint)(array[offset++] << ((int)index) * 8);
        }

        private IEnumerable<ByteOrder> GetByteOrder()
        {
            var byteOrder = new List<ByteOrder>();

            switch (_order)
            {
                case Int32ByteOrder.ABCD:
                    byteOrder.AddRange(new ByteOrder[] { ByteOrder.A, ByteOrder.B, ByteOrder.C, ByteOrder.D });
                    break;

                case Int32ByteOrder.DCBA:
                    byteOrder.AddRange(new ByteOrder[] { ByteOrder.D, ByteOrder.C, ByteOrder.B, ByteOrder.A });
                    break;

                case Int32ByteOrder.BADC:
                    byteOrder.AddRange(new ByteOrder[] { ByteOrder.B, ByteOrder.A, ByteOrder.D, ByteOrder.C });
                    break;

                case Int32ByteOrder.CDAB:
                    byteOrder.AddRange(new ByteOrder[] { ByteOrder.C, ByteOrder.D, ByteOrder.A, ByteOrder.B });
                    break;
            }

            return byteOrder;
        }

        public override void Pack(byte[] array, ref uint offset)
        {
            if ((DisplayValue != SettingValue))
                uint.TryParse(SettingValue, out _value);

            foreach (var value in GetByteOrder())
                array[offset++] = IndexFromValue(value);
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            // Starts from zero because the loop accumulates with +=.
            Value = 0;

            foreach (var value in GetByteOrder())
                Value += ValueFromIndex(value, array, ref offset);

            DisplayValue = Value.ToString();
            SettingValue = Value.ToString();
        }

        public override void Update()
        {
            Value = uint.Parse(SettingValue);
        }
    }
}
