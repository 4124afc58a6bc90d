namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>
    /// A value that is written to and read from a byte buffer at a running offset. A message is a
    /// list of fields in wire order; each Pack or UnPack advances the offset by Length.
    /// </summary>
    public interface IDataField
    {
        /// <summary>
        /// Number of bytes the field takes on the wire.
        /// </summary>
        uint Length { get; }

        /// <summary>
        /// True when the most significant byte goes first on the wire.
        /// </summary>
        bool BigEndian { get; set; }

        void Pack(byte[] array, ref uint offset);
        void UnPack(byte[] array, ref uint offset);
    }
}
