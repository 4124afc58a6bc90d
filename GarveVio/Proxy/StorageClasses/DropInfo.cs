using System;
using System.Collections.Generic;
using GarveVio.Proxy.Transport;
using Modbus;
using Modbus.Registers;

namespace GarveVio.Proxy.StorageClasses
{
    /// <summary>
    /// Register block describing the Drop card
    /// </summary>
    public class DropInfo : RegisterTableBase
    {
        private UInt16Register _triggerValue      = new UInt16Register(true);
        private UInt16Register _measureWait       = new UInt16Register(true);
        private VersionRegister1 _version         = new VersionRegister1(true);
        private UInt32Register _serialNumber      = new UInt32Register(true);

        /// <summary>
        /// Construct from data register bus
        /// </summary>
        /// <remarks>The access block is at a known position, not configurable</remarks>
        /// <param name="getCurrentTransport">transport access method</param>
        /// <param name="modbusAddress">node address on the bus</param>
        public DropInfo(Func<WirelessNetworkTransport> getCurrentTransport, byte modbusAddress)
        {
            _transport = getCurrentTransport();
            _registers = new List<RegisterBase> { _triggerValue, _measureWait, _version, _serialNumber };
            BusAddress = modbusAddress;
            // The card block always starts at register 0x7600, whatever bus address the node has.
            RegisterStartAddress = 0x7600;
            // The page register (3607) is set to 0 before the first Refresh, the same reset
            // GlobalInfo does before its block query.
            _transport.WriteSingleRegister(BusAddress, (ushort)GlobalRegister.Page, 0, 3, 500);
            Refresh();
        }
    }
}
