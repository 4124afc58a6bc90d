/*
 * Packs a four-byte float in one of four byte orders chosen by Int32ByteOrder. GetByteOrder turns
 * the order into a sequence of ByteOrder positions. Each position is cast to int and used as an
 * index into the float's BitConverter bytes. Pack reads the bytes at those indices in turn, and
 * UnPack writes incoming bytes to them and then rebuilds the float, so _rawBytes is the buffer
 * both share.
 */
using System;
using System.Collections.Generic;
using ProtocolHelper.DataFieldTypes;

namespace Modbus.Registers
{
    public class FloatOrderRegister : RegisterBase
    {
        public float _value;
        private readonly Int32ByteOrder _order;

        public FloatOrderRegister()
        {
        }

        public FloatOrderRegister(Int32ByteOrder order)
        {
            // ABCD and BADC set BigEndian, while DCBA and CDAB leave it false.
            BigEndian = order == Int32ByteOrder.ABCD || order == Int32ByteOrder.BADC;
            _order = order;
        }

        public FloatOrderRegister(Int32ByteOrder order, ushort address, string name, string description)
            : this(order)
        {
            RegisterAddress = address;
            Name = name;
            Description = description;
        }

        public float Value
        {
            get => _value;
            set => _value = value;
        }

        public override uint Length => 4;

        private byte[] _rawBytes = new byte[4];

        private byte IndexFromValue(ByteOrder index)
        {
            // Regenerates the bytes from Value on every call, so Pack encodes the current Value
            // rather than the last unpacked bytes.
            _rawBytes = BitConverter.GetBytes(Value);

            return _rawBytes[(int)index];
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

            // An order outside the four cases yields an empty sequence, so Pack and UnPack then
            // move no bytes and leave the offset unchanged.
            return byteOrder;
        }

        public override void Pack(byte[] array, ref uint offset)
        {
            foreach (var value in GetByteOrder())
                array[offset++] = IndexFromValue(value);

        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            foreach (var value in GetByteOrder())
                _rawBytes[(int)value] = array[offset++];

            // Decodes in host order, the same order GetBytes used, so packing the result with the
            // same _order reproduces the input bytes.
            Value = BitConverter.ToSingle(_rawBytes, 0);
            DisplayValue = Value.ToString();
            SettingValue = Value.ToString();
        }

        public override void Update()
        {
            Value = float.Parse(SettingValue);
        }
    }
}
