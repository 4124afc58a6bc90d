namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>
    /// An unsigned 32-bit value, most significant byte first unless built little-endian.
    /// </summary>
    public class UInt32DataField : LongDataField
    {
        public UInt32DataField(bool bigEndian = true)
            : base(bigEndian ? Int32ByteOrder.BigEndian : Int32ByteOrder.LittleEndian)
        {
        }
    }
}
