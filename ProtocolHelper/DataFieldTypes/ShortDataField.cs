namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>
    /// A 16-bit register word (unsigned), most significant byte first unless built little-endian.
    /// </summary>
    public class ShortDataField : UInt16DataField
    {
        public ShortDataField(bool bigEndian = true)
            : base(bigEndian)
        {
        }
    }
}
