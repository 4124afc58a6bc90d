/*
 * Read query with function code 0x03 that appends a big-endian start address and register count
 * after the base header; the write queries derive from it and replace some of its fields.
 * GetResponseLength predicts the reply size from the current function code.
 */
using System;
using ProtocolHelper.DataFieldTypes;

namespace Modbus
{
    public class ModbusRtuMessageQueryBase : ModbusRtuMessageBase
    {
        private readonly UInt16DataField _parameterAddressStart = new UInt16DataField(true);
        private readonly UInt16DataField _registerCount = new UInt16DataField(true);

        protected ModbusRtuMessageQueryBase(byte address, ushort parameterAddress, ushort registerCount) : base(address, 0x03)
        {
            _parameterAddressStart.Value = parameterAddress;
            _registerCount.Value = registerCount;
            FieldList.Add(_parameterAddressStart);
            FieldList.Add(_registerCount);
        }

        protected ModbusRtuMessageQueryBase(ModbusRegisterDefinition definition, ushort registerCount)
            : this(definition.DeviceAddress, definition.RegisterAddress, registerCount)
        {
        }

        public ushort GetResponseLength()
        {
            byte command = Command.Value;
            switch (command)
            {
                case 0x03:
                case 0x04:                    
                //we may not always get this but can't compute it reliably
                    return (ushort)(ExpectedResponseLength() + MessageBaseOverhead + 1);
                case 0x06:
                case 0x10:
                    // Write replies repeat the address and the quantity or value, so 4 bytes plus
                    // the 4 of overhead, 8 in all.
                    return (ushort)(MessageBaseOverhead + 4);
            }

            // Any function code other than 0x03, 0x04, 0x06 or 0x10 throws.
            throw new Exception("unknown message function code");
        }

        public override int ExpectedResponseLength()
        {
            return _registerCount.Value*2;
        }
    }
}
