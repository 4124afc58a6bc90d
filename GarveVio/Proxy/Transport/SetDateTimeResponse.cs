/*
 * Reply to a set-time write, handled as a generic block response with argument 1.
 */
using Modbus;
using ProtocolHelper.DataFieldTypes;

namespace GarveVio.Proxy.Transport
{
    public class SetDateTimeResponse : ModbusGenericReadBlockResponse
    {
        public SetDateTimeResponse()
            : base(1)
        {
        }
    }
}
