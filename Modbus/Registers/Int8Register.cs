/*
 * Holds a signed byte stored as one raw byte. Pack casts it, so -1 is written as 0xFF, and UnPack
 * casts it back, so 0xFF reads as -1, then refreshes DisplayValue and SettingValue.
 */
namespace Modbus.Registers
{
    public class Int8Register : RegisterBase
    {
        public Int8Register(sbyte value)
        {
            Value = value;
        }

        public Int8Register()
            : this((sbyte)0)
        { }


        public sbyte _value;

        public sbyte Value
        {
            get => _value;
            set => _value = value;
        }
        public override uint Length => 1;

        public override void Pack(byte[] array, ref uint offset)
        {
            array[offset++] = (byte)Value;
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            Value = (sbyte)array[offset++];
            DisplayValue = Value.ToString();
            SettingValue = Value.ToString();
        }

        public override void Update()
        {
            // sbyte.Parse accepts only values from -128 to 127.
            Value = sbyte.Parse(SettingValue);
        }
    }
}
