/*
 * Holds an unsigned 16-bit value packed as two bytes in the order set by BigEndian;
 * ExtendedAddressRegister builds its words from this type. UnPack refreshes DisplayValue and
 * SettingValue as decimal text, and Update parses SettingValue back.
 */
namespace Modbus.Registers
{
    public class UInt16Register : RegisterBase
    {
        public UInt16Register(bool bigEndian, ushort address, string name, string description)
            : this(bigEndian)
        {
            RegisterAddress = address;
            Name = name;
            Description = description;
        }

        public UInt16Register(bool bigEndian)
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
                // Big-endian reads the high byte first, so 12 34 gives 0x1234, and the other
                // branch reads 34 12 to the same value.
                Value = (ushort)((array[offset++] & 255) << 8);
                Value = (ushort)((Value) + (array[offset++]));
            }
            else
            {
                Value = array[offset++];
                Value = (ushort)((Value) + (ushort)((array[offset++] & 255) << 8));
            }

            DisplayValue = Value.ToString();
            SettingValue = Value.ToString();
        }

        public override void Update()
        {
            // ushort.Parse throws on non-numeric text or on text outside 0 to 65535.
            Value = ushort.Parse(SettingValue);
        }

    }
}
