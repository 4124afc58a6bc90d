/*
 * Write-reply base that holds just the address and function code, both starting at 0.
 */
namespace Modbus
{
    public abstract class ModbusRtuWriteResponseBase : ModbusRtuMessageBase
    {
        protected ModbusRtuWriteResponseBase()
            : base(0, 0)
        {
        }
    }
}
