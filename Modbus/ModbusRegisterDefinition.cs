/*
 * Bundles a device address, a register address and a scale factor. The constructor takes the
 * device address as a ushort and keeps only its low byte, so 0x0101 becomes 1.
 */
namespace Modbus
{
    public class ModbusRegisterDefinition
    {
        public byte DeviceAddress;
        public ushort RegisterAddress;
        public double ScaleFactor;

        public ModbusRegisterDefinition(ushort deviceAddress, ushort registerAddress, double scaleFactor)
        {
            DeviceAddress = (byte) deviceAddress;
            RegisterAddress = registerAddress;
            ScaleFactor = scaleFactor;
        }
    }
}
