/*
 * Decodes a read reply whose payload is one big-endian 32-bit float field, placed after the base
 * byte count, and returns it as a double through Value.
 */
using ProtocolHelper.DataFieldTypes;

namespace Modbus
{
    public class ModbusRtuFloatResponse : ModbusRtuMessageResponseBase
    {
        private readonly FloatOrderField _value = new FloatOrderField(Int32ByteOrder.BigEndian);

        public ModbusRtuFloatResponse()
        {
            FieldList.Add(_value);
        }

        public override double Value
        {
            get { return _value.Value; }
        }


        public override int ExpectedResponseLength()
        {
            throw new System.NotImplementedException();
        }
    }
}
