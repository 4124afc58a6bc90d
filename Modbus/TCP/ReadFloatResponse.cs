/*
 * Decodes a two-register float reply by appending a float field after the header, function code
 * and byte count.
 */
using ProtocolHelper.DataFieldTypes;

namespace Modbus.TCP
{
    /// <summary>
    /// represents a floating point response to a modbus TCP request
    /// </summary>
    public class ReadFloatResponse : ReadResponseBase
    {
        private readonly FloatOrderField _data;

        /// <summary>
        /// The byte order decides how the four data bytes map onto the float.
        /// </summary>
        public ReadFloatResponse(Int32ByteOrder order)
        {
            _data = new FloatOrderField(order);
            FieldList.Add(_data);
        }

        public FloatOrderField Data
        {
            get { return _data; }
        }


        /// <summary>
        /// Widens the float to a double.
        /// </summary>
        public double Value
        {
            get
            {
                if (_data != null)
                {
                    return _data.Value;
                }
                throw new System.Exception("accessing an unpopulated field in the response, unpack data first");
            }
        }
    }
}
