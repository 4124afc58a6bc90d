/*
 * Declares an empty internal class, Register, that has no members.
 */
namespace Modbus.Registers
{
    internal class Register
    {
    }
}
