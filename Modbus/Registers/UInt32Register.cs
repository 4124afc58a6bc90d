/*
 * Holds an unsigned 32-bit value packed as four bytes, most significant first when BigEndian and
 * least significant first otherwise. UnPack rebuilds the value from the bytes and refreshes
 * DisplayValue and SettingValue as decimal text, and Update parses SettingValue back.
 */
namespace Modbus.Registers
{
    public class UInt32Register : RegisterBase
    {
        public UInt32Register(bool bigEndian)
        {
            BigEndian = bigEndian;
        }

        public uint _value;

        public uint Value
        {
            get => _value;
            set => _value = value;
        }

        public override uint Length => 4;

        public override void Pack(byte[] array, ref uint offset)
        {
            if (BigEndian)
            {
                // For example, 0x11223344 packs as 11 22 33 44 here and as 44 33 22 11 in the
                // other branch.
                array[offset++] = (byte)((Value >> 24) & 0xFF);
                array[offset++] = (byte)((Value >> 16) & 0xFF);
                array[offset++] = (byte)((Value >> 8) & 0xFF);
                array[offset++] = (byte)(Value & 0xFF);
            }
            else
            {
                array[offset++] = (byte)(Value & 0xFF);
                array[offset++] = (byte)((Value >> 8) & 0xFF);
                array[offset++] = (byte)((Value >> 16) & 0xFF);
                array[offset++] = (byte)((Value >> 24) & 0xFF);
            }
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            if (BigEndian)
            {
                // Each byte is cast to uint before shifting, so a top byte of 0x80 or more stays
                // unsigned instead of passing through a negative int.
                Value = ((uint)array[offset++] & 255) << 24;
                Value = Value + (((uint)array[offset++] & 255) << 16);
                Value = Value + (((uint)array[offset++] & 255) << 8);
                Value = Value + ((uint)(array[offset++]));
            }
            else
            {
                Value = (uint)array[offset++];
                Value = Value + (((uint)array[offset++] & 255) << 8);
                Value = Value + (((uint)array[offset++] & 255) << 16);
                Value = Value + (((uint)array[offset++] & 255) << 24);
            }

            DisplayValue = Value.ToString();
            SettingValue = Value.ToString();
        }

        public override void Update()
        {
            // uint.Parse rejects text outside 0 to 4294967295.
            Value = uint.Parse(SettingValue);
        }
    }
}
