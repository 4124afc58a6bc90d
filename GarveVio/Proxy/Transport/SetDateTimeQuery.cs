using System;
using ProtocolHelper.DataFieldTypes;
using Modbus;

namespace GarveVio.Proxy.Transport
{
  public  class SetDateTimeQuery:PresetMultipleRegistersQuery
    {
        /// <summary>
        /// Writes the time, as encoded by CaltetixDateTimeField, to the registers starting at
        /// parameterAddress.
        /// </summary>
        public SetDateTimeQuery(byte address, ushort parameterAddress, DateTime time) : base(address, parameterAddress, new CaltetixDateTimeField(time).AsBytes())
        {
        }
    }
}
