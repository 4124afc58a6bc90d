/*
 * Read reply whose payload fields are the table's own register fields, so UnPack writes decoded
 * values straight into the table; Value throws, and callers read the fields instead.
 */
using ProtocolHelper.DataFieldTypes;

namespace Modbus
{
    public class ModbusTableResponse : ModbusRtuMessageResponseBase
    {
        public RegisterTableBase registerTable { get; private set; }

        public override double Value
        {
            get { throw new System.NotImplementedException("use individual fields for values"); }
        }

        public ModbusTableResponse(RegisterTableBase table)
        {
            registerTable = table;
            FieldList.AddRange(table.Registers);
        }
    }
}
