/*
 * Declares six register fields for a register table whose constructor does no bus access, unlike
 * DropInfo, which sets the page, fills its register list and refreshes.
 */
using Modbus.Registers;
using ProtocolHelper.DataFieldTypes;
using Agent.Core.Logging;
using GarveVio.Proxy.Messages;
using GarveVio.Proxy.Transport;
using Modbus;

namespace GarveVio.Proxy.StorageClasses
{
    /// <summary>
    /// Stored in NodeInfoExtra collection
    /// </summary>
    public class NodeInfoExtra : RegisterTableBase
    {
        private ByteRegister _blockCount = new ByteRegister();
        private ByteRegister _reserved = new ByteRegister();
        private VersionRegister1 _firmwareVersion = new VersionRegister1(true);
        private VersionRegister1 _hardwareVersion = new VersionRegister1(true);
        /// <summary>
        /// Radio versions are plain 16-bit registers, while the main firmware and hardware versions
        /// use VersionRegister1.
        /// </summary>
        private UInt16Register _radioFirmwareVersion = new UInt16Register(true);
        private UInt16Register _radioHardwareVersion = new UInt16Register(true);

        /// <summary>
        /// Construct from data register bus
        /// </summary>
        public NodeInfoExtra()
        {
        }
    }
}
