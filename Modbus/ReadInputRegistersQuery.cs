/*
 * Passes a slave address, a starting parameter address and a register count unchanged to the
 * multi-parameter base.
 */
namespace Modbus
{
    public class ReadInputRegistersQuery : ModbusMultiParameterMessageBase
    {
        public ReadInputRegistersQuery(int slaveAddress, int parameterAddress, int parametersToRead) 
            : base(slaveAddress, parameterAddress, parametersToRead)
        {
        }
    }
}
