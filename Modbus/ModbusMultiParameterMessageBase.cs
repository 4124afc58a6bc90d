/*
 * Builds a Modbus read query from four fields in wire order: slave address, function code (0x03 by
 * default), then big-endian start address and register count. Pack writes the fields back to back
 * into a caller's buffer. AsBytes sizes that buffer from the summed field lengths and appends the
 * CRC. ExpectedResponseLength predicts the reply size from the register count.
 */
using System.Collections.Generic;
using System.Linq;
using ProtocolHelper.DataFieldTypes;

namespace Modbus
{
    public class ModbusMultiParameterMessageBase
    {
        private readonly ByteDataField _slaveAddress = new ByteDataField();
        protected ByteDataField Command = new ByteDataField((byte) 0x3);

        private readonly ShortDataField _startAddress = new ShortDataField(true);
        private readonly ShortDataField _numberOfRegisters = new ShortDataField(true);

        private const int MessageOverhead = 5;

        public const int PayloadStartIndex = 7;

        /// <summary>
        /// Used to for a read query.
        /// </summary>
        protected ModbusMultiParameterMessageBase(int address, int parameterAddress, int parametersToRead)
            : this(address, parameterAddress)
        {
            // The cast keeps only the low 16 bits; the two-argument constructor leaves the count
            // at the field's default.
            _numberOfRegisters.Value = (ushort) parametersToRead;
        }

        protected ModbusMultiParameterMessageBase(int address, int parameterAddress)
        {
            _slaveAddress.Value = (byte) address;
            _startAddress.Value = (ushort) parameterAddress;

            FieldList = new List<IDataField>
                {
                    _slaveAddress,
                    Command,
                    _startAddress,
                    _numberOfRegisters,
                };
        }

        protected List<IDataField> FieldList { get; set; }

        /// <summary>
        /// The array must be at least MessageLength bytes long; index moves on by each field's
        /// length as it packs.
        /// </summary>
        public void Pack(byte[] array)
        {
            uint index = 0;
            foreach (var field in FieldList)
            {
                field.Pack(array, ref index);
            }
        }

        public uint ExpectedResponseLength()
        {
            // Each register takes two bytes, plus five for address, function code, byte count and
            // the two CRC bytes; for example, 10 registers give 25.
            return (_numberOfRegisters.Value * 2u) + MessageOverhead;
        }

        private uint MessageLength
        {
            get { return (uint) FieldList.Sum(field => field.Length); }
        }

        public byte[] AsBytes()
        {
            var bytes = new byte[MessageLength];
            Pack(bytes);
            return ModbusCRC.AppendCRC(bytes);
        }
    }
}
