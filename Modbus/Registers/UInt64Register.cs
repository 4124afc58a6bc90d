/*
 * Holds an unsigned 64-bit value packed as eight bytes, most significant first when BigEndian and
 * least significant first otherwise. UnPack rebuilds the value from the bytes and refreshes
 * DisplayValue and SettingValue as decimal text, and Update parses SettingValue back.
 */
namespace Modbus.Registers
{
    public class UInt64Register : RegisterBase
    {
        public UInt64Register(bool bigEndian)
        {
            BigEndian = bigEndian;
        }

        public ulong _value;

        public ulong Value
        {
            get => _value;
            set => _value = value;
        }

        public override uint Length => 8;

        public override void Pack(byte[] array, ref uint offset)
        {
            if (BigEndian)
            {
                // For example, 0x0102030405060708 packs as 01 02 03 04 05 06 07 08 here and
                // reversed in the other branch.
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
                // Each byte is widened to ulong before shifting, because a shift on int uses only
                // the low five bits of the count and would move a byte by 24 instead of 56.
                Value = ((ulong)array[offset++] & 255) << 56;
                Value = Value + (((ulong)array[offset++] & 255) << 48);
                Value = Value + (((ulong)array[offset++] & 255) << 40);
                Value = Value + (((ulong)array[offset++] & 255) << 32);
                Value = Value + (((ulong)array[offset++] & 255) << 24);
                Value = Value + (((ulong)array[offset++] & 255) << 16);
                Value = Value + (((ulong)array[offset++] & 255) << 8);
                // The last byte is added unshifted and widened implicitly to ulong, so eight FF
                // bytes give ulong.MaxValue.
                Value = Value + (array[offset++]);
            }
            else
            {
                // Little-endian starts with the least significant byte and places each later byte
                // eight bits higher, so 08 07 06 05 04 03 02 01 decodes to 0x0102030405060708.
                Value = (ulong)array[offset++];
                Value = Value + (((ulong)array[offset++] & 255) << 8);
                Value = Value + (((ulong)array[offset++] & 255) << 16);
                Value = Value + (((ulong)array[offset++] & 255) << 24);
                Value = Value + (((ulong)array[offset++] & 255) << 32);
                Value = Value + (((ulong)array[offset++] & 255) << 40);
                Value = Value + (((ulong)array[offset++] & 255) << 48);
                Value = Value + (((ulong)array[offset++] & 255) << 56);
            }

            DisplayValue = Value.ToString();
            SettingValue = Value.ToString();
        }

        public override void Update()
        {
            // ulong.Parse rejects text outside 0 to 18446744073709551615.
            Value = ulong.Parse(SettingValue);
        }
    }
}
