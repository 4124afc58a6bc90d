/*
 * Offers blocking Modbus RTU register reads and writes on top of the base transport. Each call
 * builds a query and an empty response, hands both to SendAndReceive with the caller's try count
 * and timeout in milliseconds, and then reads the decoded value from the response. 32-bit values
 * use big-endian byte order in both directions.
 */
using ProtocolHelper.DataFieldTypes;
using ProtocolHelper.Serial;

namespace Modbus
{
    public abstract class ModbusRTUTransportBase : ModbusTransportBase
    {
        public ModbusRTUTransportBase(IPortManager portManager)
            : base(portManager)
        {
        }

        /// <summary>
        /// Read a singe word from a standard modbus address
        /// </summary>
        /// <param name="nodeAddress">example: 1</param>
        /// <param name="registerAddress">example 30077</param>
        /// <returns>short</returns>
        public short ReadSingleRegister(byte nodeAddress, ushort registerAddress, int tries, int timeOutmS)
        {
            var readSingleRegisterQuery = new ReadSingleRegisterQuery(nodeAddress, registerAddress);
            var response = new ReadSingleRegisterResponse();

            SendAndReceive(readSingleRegisterQuery, response, tries, timeOutmS);

            return response.ValueInt16;
        }

        public void WriteSingleRegister(byte nodeAddress, ushort registerAddress, short value, int tries, int timeOutmS)
        {
            var presetRegister = new ModbusRtuWriteSingleQuery(nodeAddress, registerAddress, value);
            var response = new PresetSingleRegisterResponse();

            SendAndReceive(presetRegister, response, tries, timeOutmS);
        }

        public uint ReadLongRegister(byte nodeAddress, ushort registerAddress, int tries, int timeOutmS)
        {
            var readRegisterQuery = new ReadLongRegisterQuery(nodeAddress, registerAddress);

            // Decodes the 32-bit value big-endian, the same order WriteLongRegister packs with.
            var response = new ReadLongRegisterResponse(Int32ByteOrder.BigEndian);

            SendAndReceive(readRegisterQuery, response, tries, timeOutmS);

            return response.Data.Value;
        }

        public void WriteLongRegister(byte nodeAddress, ushort registerAddress, uint value, int tries, int timeOutmS)
        {
            // Wraps the value in a big-endian 32-bit field so the query can pack it across two
            // registers.
            var word = new LongDataField(Int32ByteOrder.BigEndian) {Value = value};

            var presetLongRegisterQuery = new PresetLongRegisterQuery(nodeAddress, registerAddress, word);

            // A long write's reply is decoded with the same response type as a single-register
            // write.
            var response = new PresetSingleRegisterResponse();

            SendAndReceive(presetLongRegisterQuery, response, tries, timeOutmS);
        }
    }
}
