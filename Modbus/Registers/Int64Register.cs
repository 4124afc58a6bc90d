/*
 * Holds a signed 64-bit value packed as eight bytes in the order set by BigEndian. UnPack rebuilds
 * the value from the bytes and refreshes DisplayValue and SettingValue as decimal text, and Update
 * parses SettingValue back into Value.
 */
namespace Modbus.Registers
{
    public class Int64Register : RegisterBase
    {
        public Int64Register(bool bigEndian)
        {
            BigEndian = bigEndian;
        }

        public long _value;

        public long Value
        {
            get => _value;
            set => _value = value;
        }

        public override uint Length => 8;

        public override void Pack(byte[] array, ref uint offset)
        {
            if (BigEndian)
            {
                // Bytes go out most significant first, so 0x0102030405060708 packs as 01 02 03 04
                // 05 06 07 08; the other branch writes the same bytes reversed.
                array[offset++] = (byte)((Value >> 56) & 0xFF);
                array[offset++] = (byte)((Value >> 48) & 0xFF);
                array[offset++] = (byte)((Value >> 40) & 0xFF);
                array[offset++] = (byte)((Value >> 32) & 0xFF);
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
                array[offset++] = (byte)((Value >> 32) & 0xFF);
                array[offset++] = (byte)((Value >> 40) & 0xFF);
                array[offset++] = (byte)((Value >> 48) & 0xFF);
                array[offset++] = (byte)((Value >> 56) & 0xFF);
            }
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            if (BigEndian)
            {
                // Each byte is widened to long before shifting, because a shift on int uses only
                // the low five bits of the count and would move a byte by 24 instead of 56.
                Value = ((long)array[offset++] << 56);
                Value += ((long)array[offset++] << 48);
                Value += ((long)array[offset++] << 40);
                Value += ((long)array[offset++] << 32);
                Value += ((long)array[offset++] << 24);
                Value += ((long)array[offset++] << 16);
                Value += ((long)array[offset++] << 8);
                // The last byte needs no cast or shift. A top byte of 0x80 or more sets the sign
                // bit, so eight FF bytes decode to -1.
                Value += array[offset++];
            }
            else
            {
                Value = array[offset++];
                Value += ((long)array[offset++] << 8);
                Value += ((long)array[offset++] << 16);
                Value += ((long)array[offset++] << 24);
                Value += ((long)array[offset++] << 32);
                Value += ((long)array[offset++] << 40);
                Value += ((long)array[offset++] << 48);
                Value += ((long)array[offset++] << 56);
            }

            DisplayValue = Value.ToString();
            SettingValue = Value.ToString();
        }

        public override void Update()
        {
            // long.Parse throws on non-numeric text or on text outside the long range.
            Value = long.Parse(SettingValue);
        }
    }
}
