/*
 * Abstract holder for a named register table's bus address, start register, register count and
 * field list; it declares only fields.
 */
using System.Collections.Generic;
using ProtocolHelper.DataFieldTypes;

namespace Modbus
{
    public abstract class ModbusTableBase
    {
        protected string Name;
        protected byte Address;
        protected ushort RegisterStartAddress;
        protected ushort RegisterCount;

        protected List<IDataField> Data;


    }
}
