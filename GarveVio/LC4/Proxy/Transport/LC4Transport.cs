/*
 * Modbus serial transport for the logger at 115200 baud with 1000 ms read and write timeouts. Each
 * helper builds a query and its matching response, then passes both to SendAndReceive from the
 * base class with the caller's retry count and timeout. The read helpers return the decoded value
 * from the response.
 */
using GarveVio.LC4.Proxy.Messages;
using GarveVio.LC4.Proxy.StorageClasses;
using Modbus;
using ProtocolHelper.Serial;

namespace GarveVio.LC4.Proxy.Transport
{
    public class LC4Transport : ModbusTransportBase
    {
        public const int ReadTimeout = 1000;
        public const int WriteTimeout = 1000;

        public static SerialPortParameters Parameters(string portName)
        {
            return new SerialPortParameters(115200) { Name = portName, ReadTimeout = ReadTimeout, WriteTimeout = WriteTimeout };
        }

        public LC4Transport(IPortManager portManager) : base(portManager)
        {
        }

       public short ReadSingleRegister(byte nodeAddress, ushort registerAddress, int tries, int timeOutmS)
        {
            var query = new ReadSingleRegisterQuery(nodeAddress, registerAddress);
            var response = new ReadSingleRegisterResponse();
            SendAndReceive(query, response, tries, timeOutmS);
            // The register is returned as a signed 16-bit value.
            return response.ValueInt16;
        }

        public void WriteSingleRegister(byte nodeAddress, ushort registerAddress, short value, int tries, int timeOutmS)
        {
            var query = new ModbusRtuWriteSingleQuery(nodeAddress, registerAddress, value);
            var response = new PresetSingleRegisterResponse();
            SendAndReceive(query, response, tries, timeOutmS);
        }

        public uint ReadLongRegister(byte nodeAddress, ushort registerAddress, int tries, int timeOutmS)
        {
            var query = new ReadLongRegisterQuery(nodeAddress, registerAddress);
            // 32-bit values use little-endian word-swapped byte order, and the write helper uses
            // the same order so values round-trip.
            var response = new ReadLongRegisterResponse(ProtocolHelper.DataFieldTypes.Int32ByteOrder.LittleEndianWordSwappedBytes);
            SendAndReceive(query, response, tries, timeOutmS);
            return response.Data.Value;
        }

        public void WriteLongRegister(byte nodeAddress, ushort registerAddress, uint value, int tries, int timeOutmS)
        {
            var longDataField = new ProtocolHelper.DataFieldTypes.LongDataField(ProtocolHelper.DataFieldTypes.Int32ByteOrder.LittleEndianWordSwappedBytes) { Value = value };
            var query = new PresetLongRegisterQuery(nodeAddress, registerAddress, longDataField);
            // A long register write is acknowledged with the single-register response type.
            var response = new PresetSingleRegisterResponse();
            SendAndReceive(query, response, tries, timeOutmS);
        }

        protected override SerialPortParameters DefaultParameters(string portName)
        {
            // Delegates to Parameters so the port defaults live in one place.
            return Parameters(portName);
        }

        protected override int DefaultBaudRate
        {
            // Must stay equal to the baud rate in Parameters.
            get { return 115200; }
        }
    }
}
