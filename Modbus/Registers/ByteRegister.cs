/*
 * Holds one unsigned byte. Pack writes it and UnPack reads it at the running offset, moving the
 * offset by one. UnPack also sets DisplayValue and SettingValue to the decimal text, and Update
 * parses SettingValue back into Value.
 */
namespace Modbus.Registers
{
    public class ByteRegister : RegisterBase
    {
        public ByteRegister(ushort address, string name, string description)
        {
            RegisterAddress = address;
            Name = name;
            Description = description;
        }

        public ByteRegister(byte value)
        {
            Value = value;
        }

        public ByteRegister()
            : this((byte)0)
        { }


        public byte _value;

        public byte Value
        {
            get => _value;
            set => _value = value;
        }

        public override uint Length => 1;

        public override void Pack(byte[] array, ref uint offset)
        {
            array[offset++] = Value;
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            Value = array[offset++];
            DisplayValue = Value.ToString();
            SettingValue = Value.ToString();
        }

        public override void Update()
        {
            // byte.Parse throws on non-numeric text or on text outside 0 to 255, such as 256.
            Value = byte.Parse(SettingValue);
        }
    }
}
