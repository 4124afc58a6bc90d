/*
 * Serializes an array of uints as four bytes each, moving the caller's offset past every byte
 * written or read. BigEndian is fixed to true, so the most significant byte goes first on the
 * wire. UnPack rebuilds each value by shifting the bytes back into place and summing them into the
 * existing Value array.
 */
using ProtocolHelper.DataFieldTypes;

namespace GarveVio.LC4.Proxy.DataFieldTypes {
    /// <summary>
    /// Creates a value that is composed of a serializable array of uint.
    /// </summary>
    public class Uint32ArrayDataField : ArrayDataFieldBase<uint> {
        public Uint32ArrayDataField(uint[] array) {
            Value = array;
        }

        /// <summary>
        /// The null default means Value must be assigned before Length, Pack or UnPack is used.
        /// </summary>
        public Uint32ArrayDataField() : this(null) {
        }

        public override uint Length => 4 * (uint) Value.Length;

        /// <summary>
        /// BigEndian is constant, so assigning it has no effect and the else branches below run
        /// only when a subclass overrides it.
        /// </summary>
        public override bool BigEndian {
            get { return true; }
            set { }
        }

        /// <summary>
        /// Writes 4 * Value.Length bytes starting at offset, and the caller's array must have that
        /// much room.
        /// </summary>
        public override void Pack(byte[] array, ref uint offset) {
            int i = 0;
            if (BigEndian)
                while (i < Value.Length) {
                    // we have a list of uints, which is 4 bytes each.
                    array[offset++] = (byte) (Value[i] >> 24 & 255); // 24-31
                    array[offset++] = (byte) (Value[i] >> 16 & 255); // 16-23
                    array[offset++] = (byte) (Value[i] >> 8 & 255);  //  8-15
                    // The post-increment on the last byte moves to the next element only after all
                    // four bytes are written.
                    array[offset++] = (byte) (Value[i++] & 255);     //  0-7
                }
            else
                while (i < Value.Length) {
                    array[offset++] = (byte) (Value[i] & 255);       //  0-7
                    array[offset++] = (byte) (Value[i] >> 8 & 255);  //  8-15
                    array[offset++] = (byte) (Value[i] >> 16 & 255); // 16-23
                    array[offset++] = (byte) (Value[i++] >> 24 & 255); // 24-31
                }
        }

        /// <summary>
        /// Reads into the existing Value array, so it must already be sized to the count expected.
        /// </summary>
        public override void UnPack(byte[] array, ref uint offset) {
            int i = 0;
            if (BigEndian)
                while (i < Value.Length) {
                    // we have a list of uints, which is 4 bytes each.
                    Value[i] = (uint) ((array[offset++] & 255) << 24); // 24-31
                    Value[i] += (uint) ((array[offset++] & 255) << 16); // 16-23
                    Value[i] += (uint) ((array[offset++] & 255) << 8);  //  8-15
                    // Each byte lands in its own bit range, so summing cannot carry: bytes 0x01
                    // 0x02 0x03 0x04 give 0x01020304.
                    Value[i++] += array[offset++]; // 0-7
                }
            else
                while (i < Value.Length) {
                    Value[i] = array[offset++]; // 0-7
                    Value[i] += (uint) ((array[offset++] & 255) << 8); //  8-15
                    Value[i] += (uint) ((array[offset++] & 255) << 16); // 16-23
                    Value[i++] += (uint) ((array[offset++] & 255) << 24); // 24-31
                }
        }
    }
}
