/*
 * Holds a signed 32-bit value packed as four bytes, most significant first when BigEndian and
 * least significant first otherwise. UnPack refreshes DisplayValue and SettingValue as decimal
 * text, and Update parses SettingValue back.
 */
namespace Modbus.Registers
{
    public class Int32Register : RegisterBase
    {
        public Int32Register(bool bigEndian)
        {
            BigEndian = bigEndian;
        }

        public int _value;

        public int Value
        {
            get => _value;
            set => _value = value;
        }

        public override uint Length => 4;

        public override void Pack(byte[] array, ref uint offset)
        {
            if (BigEndian)
            {
                // For example, -2 packs as FF FF FF FE here and as FE FF FF FF in the
                // little-endian branch.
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
                // A top byte of 0x80 or more shifted by 24 lands in the sign bit, so FF FF FF FE
                // sums to -2.
                Value = (array[offset++] << 24);
                Value += (array[offset++] << 16);
                Value += (array[offset++] << 8);
                Value += array[offset++];
            }
            else
            {
                Value = array[offset++];
                Value += (array[offset++] << 8);
                Value += (array[offset++] << 16);
                Value += (array[offset++] << 24);
            }

            DisplayValue = Value.ToString();
            SettingValue = Value.ToString();
        }

        public override void Update()
        {
            // int.Parse throws on non-numeric text or on text outside the int range.
            Value = int.Parse(SettingValue);
        }
    }
}
