/*
 * Modbus TCP transport that only passes the port manager to ModbusTCPTransportBase; its
 * DefaultBaudRate auto-property is never assigned and so reads 0.
 */
using System;
using ProtocolHelper.Serial;

namespace Modbus
{
    public class ModbusTCPTransport : ModbusTCPTransportBase
    {
        public ModbusTCPTransport(IPortManager portManager) : base(portManager)
        {
        }

        protected override SerialPortParameters DefaultParameters(string portName)
        {
            throw new NotImplementedException();
        }

        protected override int DefaultBaudRate { get; }
    }
}
