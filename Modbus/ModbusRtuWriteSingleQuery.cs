/*
 * Builds a write-single-register query (function 0x06) by reusing the read layout and swapping two
 * fields.
 */
using ProtocolHelper.DataFieldTypes;

namespace Modbus
{
    public class ModbusRtuWriteSingleQuery : ModbusRtuMessageQueryBase
    {
        public ModbusRtuWriteSingleQuery(byte address, ushort parameterAddress, short value) : base(address, parameterAddress, 1)
        {
            FieldList[1] = new ByteDataField((byte) 0x06);

            // The register-count slot at index 3 becomes the big-endian value; the short is cast
            // to ushort, so -1 is sent as 0xFFFF.
            FieldList[3] = new ShortDataField(true) { Value = (ushort)value };
        }
    }
}
