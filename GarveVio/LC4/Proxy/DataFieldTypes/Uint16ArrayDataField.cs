/*
 * Serializes an array of ushorts as two bytes each, advancing the caller's offset. Only the
 * big-endian branches run here, because BigEndian is fixed.
 */
using ProtocolHelper.DataFieldTypes;

namespace GarveVio.LC4.Proxy.DataFieldTypes
{
    /// <summary>
    /// Creates a value that is composed of a serializable array of ushort.
    /// </summary>
    public class Uint16ArrayDataField : ArrayDataFieldBase<ushort>
    {
        public Uint16ArrayDataField(ushort[] array)
        {
            // A null array leaves Length, Pack and UnPack unusable until Value is assigned.
            Value = array;
        }

        public Uint16ArrayDataField() : this(null)
        {
        }

        // A variable.
        public override uint Length { get { return 2 * (uint)Value.Length; } }

        /// <summary>
        /// BigEndian always reads true and ignores writes, so the little-endian branches run only
        /// in a subclass that overrides this property.
        /// </summary>
        public override bool BigEndian
        {
            get { return true; }
            set { }
        }


        /// <summary>
        /// The destination needs Length free bytes from offset, and offset ends just past the last
        /// byte written.
        /// </summary>
        public override void Pack(byte[] array, ref uint offset)
        {
            int i = 0;
            if (BigEndian)
                while (i < Value.Length)
                {
                    // we have a list of ushorts, 2 bytes each.
                    array[offset++] = (byte)(Value[i] >> 8);  //  8-15
                    // The index advances only after the low byte, so both bytes of an element come
                    // from the same value.
                    array[offset++] = (byte)(Value[i++] & 255);     //  0-7
                }
            else
                while (i < Value.Length)
                {
                    array[offset++] = (byte)(Value[i] & 255);     //  0-7
                    array[offset++] = (byte)(Value[i++] >> 8);  //  8-15
                }
        }

        /// <summary>
        /// Value must already hold as many elements as are to be read, since UnPack fills it in
        /// place.
        /// </summary>
        public override void UnPack(byte[] array, ref uint offset)
        {
            int i = 0;
            if (BigEndian)
                while (i < Value.Length)
                {
                    // we have a list of ushorts, 2 bytes each.
                    Value[i] = (ushort)((array[offset++] & 255) << 8);  //  8-15
                    // Adding the low byte completes the value, so wire bytes 0x12 then 0x34 give
                    // 0x1200 + 0x34 = 0x1234.
                    Value[i++] += array[offset++];                      //  0-7

                }
            else
                while (i < Value.Length)
                {
                    Value[i] = array[offset++];                      //  0-7
                    Value[i++] += (ushort)((array[offset++] & 255) << 8);  //  8-15

                }
        }
    }

}
