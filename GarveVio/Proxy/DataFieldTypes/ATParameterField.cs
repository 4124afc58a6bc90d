/*
 * Packs and unpacks one AT parameter entry as a two-byte name followed by a data value. Pack and
 * UnPack hand the same array and offset first to the name field and then to the data field, so the
 * offset ends past both. Length is the sum of the two parts.
 */
using ProtocolHelper.DataFieldTypes;
using System.Text;

namespace GarveVio.Proxy.DataFieldTypes
{
    public class ATParameterField : IDataField
    {
        private readonly UInt16DataField _name = new UInt16DataField(true);
        private readonly LongDataField _data = new LongDataField(Int32ByteOrder.CDAB);

        public uint Length
        {
            get { return _name.Length + _data.Length; }
        }

        public bool BigEndian { get; set; }

        public string Name
        {
            get
            {
                var bytes = new byte[2];

                // The low byte becomes the first character and the high byte the second, so a name
                // value of 0x4241 reads as "AB".
                bytes[0] = (byte)(_name.Value & 0xff);
                bytes[1] = (byte)((_name.Value >> 8));

                return Encoding.ASCII.GetString(bytes);
            }
        }

        public ulong Value
        {
            get { return _data.Value; }
        }


        public void Pack(byte[] array, ref uint offset)
        {
            // Name must come before data here and in UnPack, or a packed entry would not unpack to
            // the same fields.
            _name.Pack(array, ref offset);
            _data.Pack(array, ref offset);
        }

        public void UnPack(byte[] array, ref uint offset)
        {
            _name.UnPack(array, ref offset);
            _data.UnPack(array, ref offset);
        }

        public override string ToString()
        {
            return string.Format("{0}: {1} (0x{2:X2})\n", Name, _data.Value, _data.Value);
        }
    }
}
