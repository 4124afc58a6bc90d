/*
 * Read query for a register table's range. It takes the start address and count from the table,
 * and the bus address either from the table or from the caller.
 */
namespace Modbus
{
    public class ModbusTableQuery : ModbusRtuMessageQueryBase
    {
        public ModbusTableQuery(RegisterTableBase table) : base(table.BusAddress, table.RegisterStartAddress, table.RegisterCount())
        {
            
        }

        public ModbusTableQuery(byte busAddress, RegisterTableBase table) : base(busAddress, table.RegisterStartAddress, table.RegisterCount())
        {
        }
    }
}
