/*
 * Requests exactly one register by giving the multi-parameter base a count of one.
 */
namespace Modbus
{
    public class ReadSingleInputRegister : ModbusMultiParameterMessageBase
    {
        public ReadSingleInputRegister(int address, int parameterAddress)
            : base(address, parameterAddress, 1) //read only one register.
        {
        }
    }
}
