/*
 * Modbus RTU transport for the wireless network at 115200 baud. Its overloads fill in three
 * retries or the 500 ms default timeout and forward to the base class's full-parameter calls. It
 * also reads and writes 32-bit values held in two registers, low word first.
 */
using Agent.Core.Logging;
using Modbus;
using ProtocolHelper;
using ProtocolHelper.DataFieldTypes;
using ProtocolHelper.Serial;



namespace GarveVio.Proxy.Transport
{
    /// <summary>
    /// This class encapsulates specifics for wireless network protocol which uses modbus RTU
    /// embedded in comm frames for base to remote protocol.
    /// </summary>
    public class WirelessNetworkTransport : ModbusRTUTransportBase
    {
        public WirelessNetworkTransport(IPortManager portManager)
            : base(portManager)
        {
        }

        public static SerialPortParameters Parameters(string portName)
        {

            // Port settings are 115200 baud with a 1000 ms read timeout and a 500 ms write
            // timeout; DefaultParameters returns these same settings.
            return new SerialPortParameters(115200)
            {
                Name = portName,
                ReadTimeout = 1000,
                WriteTimeout = 500,
            };
        }

        protected override SerialPortParameters DefaultParameters(string portName)
        {
            return Parameters(portName);
        }
        protected override int DefaultBaudRate
        {
            get { return 115200; }
        }

        /// <summary>
        /// Timeout of the calls below when none is given.
        /// </summary>
        public const int DefaultTimeoutMilliseconds = 500;

        /// <summary>
        /// Because this method uses new, callers holding a base-class reference reach the base
        /// method and do not get the default timeout.
        /// </summary>
        public new void WriteSingleRegister(byte nodeAddress, ushort registerAddress, short value, int retries, int millisecondsTimeout = DefaultTimeoutMilliseconds)
        {
            base.WriteSingleRegister(nodeAddress, registerAddress, value, retries, millisecondsTimeout);
        }

        public short ReadSingleRegister(byte nodeAddress, ushort registerAddress)
        {
            // The retry count of three is fixed here; only the timeout has a named constant.
            return ReadSingleRegister(nodeAddress, registerAddress, 3, DefaultTimeoutMilliseconds);
        }

        public void SendAndReceive(ModbusRtuMessageQueryBase query, ModbusRtuMessageResponseBase response, int retries)
        {
            SendAndReceive(query, response, retries, DefaultTimeoutMilliseconds);
        }

        public bool WriteBlock(byte nodeAddress, ushort registerAddress, byte[] data, int retries)
        {
            return WriteBlock(nodeAddress, registerAddress, data, retries, DefaultTimeoutMilliseconds);
        }

        /// <summary>
        /// A 32-bit value in two registers, low word first as the node's tables keep it
        /// (MetaRegister).
        /// </summary>
        public uint ReadLongRegister(byte nodeAddress, ushort registerAddress)
        {
            // Decodes the low word first, so registers 0x0001 and then 0x0002 give 0x00020001.
            var response = new ReadLongRegisterResponse(Int32ByteOrder.LowFirstHighSecond);
            SendAndReceive(new ReadLongRegisterQuery(nodeAddress, registerAddress), response, 3, DefaultTimeoutMilliseconds);
            return response.Data.Value;
        }

        public void WriteLongRegister(byte nodeAddress, ushort registerAddress, uint value, int retries)
        {
            var word = new LongDataField(Int32ByteOrder.LowFirstHighSecond) { Value = value };
            // Packs the value low word first, matching ReadLongRegister, and parses the reply as a
            // preset-single-register response.
            SendAndReceive(new PresetLongRegisterQuery(nodeAddress, registerAddress, word), new PresetSingleRegisterResponse(), retries, DefaultTimeoutMilliseconds);
        }
    }
}
