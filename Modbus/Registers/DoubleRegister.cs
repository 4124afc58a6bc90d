/*
 * Serializes an eight-byte double through BitConverter, with the byte order chosen by BigEndian.
 * UnPack also publishes the decoded number as DisplayValue and SettingValue, and Update parses
 * SettingValue back.
 */
using System;

namespace Modbus.Registers
{
    public class DoubleRegister : RegisterBase
    {
        public DoubleRegister(bool bigEndian)
        {
            BigEndian = bigEndian;
        }

        public double _value;

        public double Value
        {
            get => _value;
            set => _value = value;
        }

        public override uint Length => 8;

        public override void Pack(byte[] array, ref uint offset)
        {
            // GetBytes returns the bytes in host order, so on a little-endian host data[7] holds
            // the sign and exponent. The BigEndian branch writes that byte first, so 1.0 goes out
            // as 3F F0 00 00 00 00 00 00.
            var data = BitConverter.GetBytes(Value);

            if (BigEndian)
                for (int index = 7; index >= 0; index--)
                    array[offset++] = data[index];
            else
                for (int index = 0; index <= 7; index++)
                    array[offset++] = data[index];
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            var data = new byte[8];

            if (BigEndian)
            {
                data[7] = array[offset++];
                data[6] = array[offset++];
                data[5] = array[offset++];
                data[4] = array[offset++];
                data[3] = array[offset++];
                data[2] = array[offset++];
                data[1] = array[offset++];
                data[0] = array[offset++];
            }
            else
            {
                data[0] = array[offset++];
                data[1] = array[offset++];
                data[2] = array[offset++];
                data[3] = array[offset++];
                data[4] = array[offset++];
                data[5] = array[offset++];
                data[6] = array[offset++];
                data[7] = array[offset++];
            }

            Value = BitConverter.ToDouble(data, 0);
            DisplayValue = Value.ToString();
            SettingValue = Value.ToString();
        }

        public override void Update()
        {
            Value = double.Parse(SettingValue);
        }

    }

}
