namespace ProtocolHelper.DataFieldTypes
{
    /// <summary>
    /// A field holding an array of T; the array's length sets how many elements are packed and
    /// unpacked.
    /// </summary>
    public abstract class ArrayDataFieldBase<T> : DataFieldBase<T[]>
    {
    }
}
