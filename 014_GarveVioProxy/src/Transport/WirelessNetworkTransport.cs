using Agent.Core.Logging;
using Modbus;
using ProtocolHelper;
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

            // 115200 baud with 1000 ms read and 500 ms write timeouts. DefaultBaudRate must stay
            // equal to this rate.
            var configParams = new SerialPortParameters(115200)
            {
                Name = portName,
                ReadTimeout = 1000,
                WriteTimeout = 500,
            };
            return configParams;
        }

        protected override SerialPortParameters DefaultParameters(string portName)
        {
            return Parameters(portName);
        }
        protected override int DefaultBaudRate
        {
            get { return 115200; }
        }
    }
}
