/*
 * Serializes an array of floats as four bytes each, in the byte sequence held by _orders, which
 * SetByteOrder fills from the chosen Int32ByteOrder. Pack takes each float's bytes from
 * BitConverter.GetBytes. UnPack puts incoming bytes back at those positions of _rawBytes and then
 * calls BitConverter.ToSingle.
 */
using ProtocolHelper.DataFieldTypes;
using System;
using System.Collections.Generic;

namespace GarveVio.LC4.Proxy.DataFieldTypes {
    public partial class FloatArrayDataField : ArrayDataFieldBase<float> {
        private List<ByteOrder> _orders = new List<ByteOrder>();
        private byte[] _rawBytes = new byte[4];

        public FloatArrayDataField(float[] array, Int32ByteOrder order) {
            Value = array;
            // This is confusing, but need to swap the byte order.
            BigEndian = order == Int32ByteOrder.BigEndian || order == Int32ByteOrder.NoSwap;
            SetByteOrder(order);
        }

        public FloatArrayDataField() : this(null, Int32ByteOrder.NoSwap) {
        }


        /// <summary>
        /// Value must be non-null here and in Pack and UnPack, and the parameterless constructor
        /// leaves it null.
        /// </summary>
        public override uint Length => (uint) (4 * Value.Length);

        public override bool BigEndian { get; set; }

        public override void Pack(byte[] array, ref uint offset) {
            for (int i = 0; i < Value.Length; ++i) {
                foreach (var orderItem in _orders) {
                    array[offset++] = IndexFromValue(orderItem, i);
                }
            }
        }

        /// <summary>
        /// UnPack overwrites the existing Value array in place, so its length must already match
        /// the number of floats to read.
        /// </summary>
        public override void UnPack(byte[] array, ref uint offset) {
            for (int i = 0; i < Value.Length; ++i) {
                foreach (var orderItem in _orders) {
                    _rawBytes[(int)orderItem] = array[offset++];
                }

                Value[i] = BitConverter.ToSingle(_rawBytes, 0);
            }
        }


        /// <summary>
        /// Converts the whole float again for each byte requested, so one Pack call on a single
        /// element runs GetBytes once per _orders entry.
        /// </summary>
        private byte IndexFromValue(ByteOrder index, int arrayIdx) {
            _rawBytes = BitConverter.GetBytes(Value[arrayIdx]);
            return _rawBytes[(int)index];
        }
    }
}
