using System;

namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>
    /// A field holding one value of type T.
    /// </summary>
    public abstract class DataFieldBase<T> : IDataField
    {
        public T Value { get; set; }

        public virtual bool BigEndian { get; set; }

        public abstract uint Length { get; }

        public abstract void Pack(byte[] array, ref uint offset);

        public abstract void UnPack(byte[] array, ref uint offset);

        /// <summary>
        /// The value packed alone into a new array of Length bytes.
        /// </summary>
        public byte[] AsBytes()
        {
            var array = new byte[Length];
            uint offset = 0;
            Pack(array, ref offset);
            return array;
        }

        public override string ToString()
        {
            return Convert.ToString(Value);
        }
    }
}
