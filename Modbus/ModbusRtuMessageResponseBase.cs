/*
 * Base for decoded replies, whose address and function code start at 0 and are overwritten by
 * UnPack. The parameterless constructor adds a byte-count field for read replies; the other lists
 * the given payload fields directly, with no byte count.
 */
using ProtocolHelper.DataFieldTypes;
using System.Collections.Generic;

namespace Modbus
{
    public abstract class ModbusRtuMessageResponseBase : ModbusRtuMessageBase
    {
        private readonly ByteDataField _byteCount = new ByteDataField();

        abstract public double Value { get; }

        protected ModbusRtuMessageResponseBase()
            : base(0, 0)
        {
            FieldList.Add(_byteCount);
        }

        protected ModbusRtuMessageResponseBase(IEnumerable<IDataField> payload)
            : base(0, 0)
        {
            FieldList.AddRange(payload);
        }


        public override int ExpectedResponseLength()
        {
            return 4;
        }
    }
}
