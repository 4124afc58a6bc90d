/*
 * Modbus RTU read query; the device, start register and count all go to the base.
 */
using Modbus;

namespace GarveVio.LC4.Proxy.Messages
{
    class CommonDataQuery : ModbusRtuMessageQueryBase
    {
        public CommonDataQuery(byte deviceAddr, ushort regAddr, ushort regs) 
            : base(deviceAddr, regAddr, regs)
        {
        }
    }
}
