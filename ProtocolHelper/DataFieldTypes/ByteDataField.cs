/*
 * Packs and unpacks one byte at the running offset and moves the offset on by one; BigEndian has
 * no effect on a single byte.
 */
namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>
    /// A single byte.
    /// </summary>
    public class ByteDataField : DataFieldBase<byte>
    {
        public ByteDataField()
        {
        }

        public ByteDataField(byte value)
        {
            Value = value;
        }

        public override uint Length => 1;

        public override void Pack(byte[] array, ref uint offset)
        {
            array[offset++] = Value;
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            Value = array[offset++];
        }
    }
}
