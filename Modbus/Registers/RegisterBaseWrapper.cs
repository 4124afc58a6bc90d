/*
 * Provides a concrete RegisterBase of zero length whose Pack, UnPack and Update all throw
 * NotSupportedException, so it can be created but never serialized or updated.
 */
using System;

namespace Modbus.Registers
{
    public class RegisterBaseWrapper : RegisterBase
    {
        public override uint Length => 0;

        public override void Pack(byte[] array, ref uint offset)
        {
            throw new NotSupportedException();
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            throw new NotSupportedException();
        }

        public override void Update()
        {
            throw new NotSupportedException();
        }
    }
}
