/*
 * Treats a 64-bit value as four 16-bit words, each a big-endian UInt16Register, and moves them
 * least significant word first. The constructor and Update split Value into the words with
 * ValueToFields. UnPack reads the words and rebuilds Value with FieldsToValue. Pack therefore
 * reflects a new Value only after one of those splits has run.
 */
namespace Modbus.Registers
{
    public class ExtendedAddressRegister : RegisterBase
    {
        public ExtendedAddressRegister(ulong value)
        {
            Value = value;
            ValueToFields();

            DisplayValue = Value.ToString();
            SettingValue = Value.ToString();
        }


        public ulong _value;

        public ulong Value
        {
            get => _value;
            set => _value = value;
        }

        private readonly UInt16Register _addressMsw = new UInt16Register(true);
        private readonly UInt16Register _address2 = new UInt16Register(true);
        private readonly UInt16Register _address1 = new UInt16Register(true);
        private readonly UInt16Register _addressLsw = new UInt16Register(true);

        public override uint Length => 8;

        private void ValueToFields()
        {
            // For example, 0x0001000200030004 gives the words 1, 2, 3 and 4, from most to least
            // significant.
            _addressMsw.Value = (ushort)((Value & 0xFFFF000000000000) >> 48);
            _address2.Value = (ushort)((Value & 0x0000FFFF00000000) >> 32);
            _address1.Value = (ushort)((Value & 0x00000000FFFF0000) >> 16);
            _addressLsw.Value = (ushort)(Value & 0x000000000000FFFF);
        }

        private void FieldsToValue()
        {
            // Each word is widened to ulong before shifting, because a shift on int uses only the
            // low five bits of the count and would move a word by 16 instead of 48.
            ulong aux = _addressMsw.Value;
            Value = aux << 48;
            aux = _address2.Value;
            Value += aux << 32;
            aux = _address1.Value;
            Value += aux << 16;
            Value += _addressLsw.Value;
        }

        public override void Pack(byte[] array, ref uint offset)
        {
            // Words go out least significant first, with the bytes inside each word big-endian, so
            // the example value packs as 00 04 00 03 00 02 00 01.
            _addressLsw.Pack(array, ref offset);
            _address1.Pack(array, ref offset);
            _address2.Pack(array, ref offset);
            _addressMsw.Pack(array, ref offset);
        }

        public override void UnPack(byte[] array, ref uint offset)
        {
            _addressLsw.UnPack(array, ref offset);
            _address1.UnPack(array, ref offset);
            _address2.UnPack(array, ref offset);
            _addressMsw.UnPack(array, ref offset);
            FieldsToValue();

            DisplayValue = Value.ToString();
            SettingValue = Value.ToString();
        }

        /// <summary>
        /// Parses the setting text into Value and re-splits the words, so Pack writes the new value.
        /// </summary>
        public override void Update()
        {
            Value = ulong.Parse(SettingValue);
            ValueToFields();
        }
    }
}
