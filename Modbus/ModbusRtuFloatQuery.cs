/*
 * Read query for two consecutive registers, which together hold one 32-bit value.
 */
namespace Modbus
{
    public class ModbusRtuFloatQuery : ModbusRtuMessageQueryBase
    {
        public ModbusRtuFloatQuery(byte address, ushort parameterAddress) : base(address, parameterAddress, 2)
        {
        }
    }
}
