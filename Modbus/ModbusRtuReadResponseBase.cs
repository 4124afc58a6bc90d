/*
 * Read-reply base that puts a byte-count field after the address and function code, leaving
 * subclasses to append the payload and return it as a double through Value.
 */
using ProtocolHelper.DataFieldTypes;

namespace Modbus
{
    public abstract class ModbusRtuReadResponseBase : ModbusRtuMessageBase
    {
        private readonly ByteDataField _byteCount = new ByteDataField();

        abstract public double Value { get; }

        protected ModbusRtuReadResponseBase()
            : base(0, 0)
        {
            FieldList.Add(_byteCount);
        }

        public override int ExpectedResponseLength()
        {
            throw new System.NotImplementedException();
        }
    }
}
