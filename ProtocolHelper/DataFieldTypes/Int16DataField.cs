/*
 * Packs a short through a UInt16DataField with the same byte order, casting both ways so the bit
 * pattern is kept.
 */
namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>
    /// A signed 16-bit value, most significant byte first unless built little-endian.
    /// </summary>
    public class Int16DataField : DataFieldBase<short>
    {
        public Int16DataField(bool bigEndian = true)
        {
            BigEndian = bigEndian;
        }

        public override uint Length => 2;

        public override void Pack(byte[] array, ref uint offset)
        {
            // The cast keeps the two's-complement bits, so -2 becomes 0xFFFE and goes out as FF FE
            // when big-endian.
            var field = new UInt16DataField(BigEndian) { Value = (ushort)Value };
            field.Pack(array, ref offset);
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            var field = new UInt16DataField(BigEndian);
            field.UnPack(array, ref offset);
            Value = (short)field.Value;
        }
    }
}
