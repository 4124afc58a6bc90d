namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>
    /// A 64-bit address as four 16-bit words, least significant word first, each word most
    /// significant byte first (8 bytes).
    /// </summary>
    public class ExtendedAddressField : DataFieldBase<ulong>
    {
        public ExtendedAddressField(ulong value)
        {
            Value = value;
            BigEndian = true;
        }

        public override uint Length => 8;

        public override void Pack(byte[] array, ref uint offset)
        {
            for (var word = 0; word < 4; word++)
                new UInt16DataField(true) { Value = (ushort)(Value >> (16 * word)) }.Pack(array, ref offset);
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            ulong value = 0;
            var field = new UInt16DataField(true);
            for (var word = 0; word < 4; word++)
            {
                field.UnPack(array, ref offset);
                value |= (ulong)field.Value << (16 * word);
            }
            Value = value;
        }
    }
}
