/*
 * Holds a signed 16-bit value packed as two bytes in the order set by BigEndian, with an optional
 * linear scaling exposed as ScaledValue. UnPack refreshes DisplayValue and SettingValue from the
 * raw value, not the scaled one. Update parses SettingValue back into Value.
 */
namespace Modbus.Registers
{
    public class Int16Register : RegisterBase
    {
        public Int16Register(bool bigEndian)
        {
            BigEndian = bigEndian;
        }

        public Int16Register(bool bigEndian, double scaleFactor)
            : this(bigEndian)
        {
            _scaleFactor = scaleFactor;
        }

        public Int16Register(bool bigEndian, double scaleFactor, double offset)
            : this(bigEndian, scaleFactor)
        {
            _offset = offset;
        }

        public Int16Register(bool bigEndian, ushort address, string name, string description)
            : this(bigEndian)
        {
            RegisterAddress = address;
            Name = name;
            Description = description;
        }

        public double ScaledValue
        {
            get
            {
                double v = Value;
                // A zero scale factor, the default when none is given, returns the raw value and
                // also skips the offset. For example, raw 250 with scale 0.1 and offset -5 gives
                // 20.
                if (_scaleFactor != 0)
                {
                    v *= _scaleFactor;
                    if (_offset != 0)
                        v += _offset;
                }

                return v;
            }
        }


        public short _value;
        private readonly double _scaleFactor;
        private readonly double _offset;

        public short Value
        {
            get => _value;
            set => _value = value;
        }

        public override uint Length => 2;

        public override void Pack(byte[] array, ref uint offset)
        {
            if (BigEndian)
            {
                // Shifting a negative value sign-extends, but the byte casts keep only the low
                // eight bits, so -2 packs as FF FE big-endian.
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
                Value = (short)(array[offset++] << 8);
                Value = (short)(Value + array[offset++]);
            }
            else
            {
                Value = array[offset++];
                // A high byte of 0x80 or more pushes the int sum past 32767, and the short cast
                // keeps only the low 16 bits, so FE FF little-endian decodes to -2.
                Value = (short)(Value + (array[offset++] << 8));
            }

            DisplayValue = Value.ToString();
            SettingValue = Value.ToString();
        }

        public override void Update()
        {
            Value = short.Parse(SettingValue);
        }
    }
}
