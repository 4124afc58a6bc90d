/*
 * Builds a write-multiple-registers query (function 0x10): start address, register count, byte
 * count, then each word big-endian. A byte array is first paired into words.
 */
using System.Collections.Generic;
using Agent.Common.TypeExtensions;
using ProtocolHelper.DataFieldTypes;

namespace Modbus
{
    public class ModbusRtuWriteBlockQuery : ModbusRtuMessageQueryBase
    {
        public ModbusRtuWriteBlockQuery(byte slaveAddress, ushort parameterAddress, ushort[] data) : base (slaveAddress, parameterAddress, (ushort) data.Length)
        {
            // Index 1 is the function code field; the base constructor set it to 0x03.
            FieldList[1] = new ByteDataField(0x10);
            
            // Two bytes per word, cast to a byte, so more than 127 words would not fit.
            FieldList.Add(new ByteDataField((byte) (data.Length * 2)));

            foreach (var dataWord in data)
            {
                var dataField = new ShortDataField(true) {Value = dataWord};
                FieldList.Add(dataField);
            }
        }

        public ModbusRtuWriteBlockQuery(byte slaveAddress, ushort parameterAddress, byte[] data) : this(slaveAddress, parameterAddress, ByteToWord(data))
        {
        }

        static ushort[] ByteToWord(byte[] data)
        {
            if (data.Length%2 != 0)
            {
                // An odd length gets a trailing zero so the last byte becomes a word's high byte;
                // for example, {1, 2, 3} gives 0x0102 and 0x0300.
                data = data.Append((byte) 0);
            }

            var words = new List<ushort>();

            uint index = 0;

            // Each pass unpacks two bytes as one big-endian word and advances index by two.
            do
            {
                var wordField = new ShortDataField(true);
                wordField.UnPack(data, ref index);
                words.Add(wordField.Value);
            } while (index < data.Length);

            return words.ToArray();
        }
    }
}
