namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>
    /// An unsigned 16-bit value, most significant byte first unless built little-endian.
    /// </summary>
    public class UInt16DataField : DataFieldBase<ushort>
    {
        private readonly bool _retainValueOnOverflow;

        /// <param name="bigEndian">most significant byte first (Modbus register order)</param>
        /// <param name="retainValueOnOverflow">UnPack past the end of the array keeps the current value instead of throwing</param>
        /// <param name="needsByteReverse">the bytes are reversed from the machine's little-endian order, that is sent most significant first</param>
        public UInt16DataField(bool bigEndian = true, bool retainValueOnOverflow = false, bool needsByteReverse = false)
        {
            BigEndian = bigEndian || needsByteReverse;
            _retainValueOnOverflow = retainValueOnOverflow;
        }

        public override uint Length => 2;

        public override void Pack(byte[] array, ref uint offset)
        {
            if (BigEndian)
            {
                array[offset++] = (byte)(Value >> 8);
                array[offset++] = (byte)(Value & 0xFF);
            }
            else
            {
                array[offset++] = (byte)(Value & 0xFF);
                array[offset++] = (byte)(Value >> 8);
            }
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            if (_retainValueOnOverflow && offset + Length > array.Length)
            {
                offset += Length;
                return;
            }

            if (BigEndian)
            {
                Value = (ushort)((array[offset++] << 8) | array[offset++]);
            }
            else
            {
                Value = (ushort)(array[offset++] | (array[offset++] << 8));
            }
        }
    }
}
