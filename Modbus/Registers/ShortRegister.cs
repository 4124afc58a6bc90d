/*
 * Holds an unsigned 16-bit value packed as two bytes, high byte first when BigEndian and low byte
 * first otherwise. UnPack refreshes DisplayValue and SettingValue as decimal text, and Update
 * parses SettingValue back.
 */
namespace Modbus.Registers
{
    public class ShortRegister : RegisterBase
    {
        public ShortRegister(bool bigEndian)
        {
            BigEndian = bigEndian;
        }


        public ushort _value;

        public ushort Value
        {
            get => _value;
            set => _value = value;
        }

        public override uint Length => 2;

        public override void Pack(byte[] array, ref uint offset)
        {
            if (BigEndian)
            {
                // For example, 0x1234 packs as 12 34 here and as 34 12 in the other branch.
                array[offset++] = (byte)(Value >> 8);
                array[offset++] = (byte)(Value & 0xFF);
            }
            else
            {
                array[offset++] = (byte)(Value & 0xFF);
                array[offset++] = (byte)(Value >> 8);
            }
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            if (BigEndian)
            {
                Value = (ushort)(array[offset++] << 8);
                Value = (ushort)((Value) + (array[offset++]));
            }
            else
            {
                Value = array[offset++];
                // The two bytes are summed as int and cast to ushort, so 34 12 little-endian
                // decodes to 0x1234.
                Value = (ushort)((Value) + (ushort)(array[offset++] << 8));
            }

            DisplayValue = Value.ToString();
            SettingValue = Value.ToString();
        }

        public override void Update()
        {
            Value = ushort.Parse(SettingValue);
        }
    }
}
