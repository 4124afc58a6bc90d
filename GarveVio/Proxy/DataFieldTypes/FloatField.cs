/*
 * Converts a single-precision float to and from four bytes. BigEndian picks between BitConverter's
 * native byte order and a layout that swaps the bytes within each 16-bit half. LSW and MSW pack
 * the value into a scratch buffer and read its first and second pairs of bytes as big-endian
 * 16-bit words.
 */
using System;
using ProtocolHelper.DataFieldTypes;  
                      
                      
namespace GarveVio.Proxy.DataFieldTypes
{                     
    public class FloatField : DataFieldBase<float>
    {
        public FloatField(bool bigEndian)
        {
            BigEndian = bigEndian;
        }

        public UInt16 LSW
        {
            get
            {
                var a = new byte[4];
                uint aOffset = 0;
                Pack(a, ref aOffset);
                // On a little-endian host with BigEndian set, 1.0f (0x3F800000) packs as 00 00 3F
                // 80, which gives LSW 0x0000 and MSW 0x3F80.
                return (UInt16)(a[0] << 8 | a[1]); 

            }
        }

        public UInt16 MSW
        {
            get
            {
                var a = new byte[4];
                uint aOffset = 0;
                Pack(a, ref aOffset);
                return (UInt16) ((a[2] << 8) + a[3]);
            }
        }

        public override uint Length
        {
            get { return 4; }
        }

        /// <summary>
        /// On a little-endian host, BitConverter puts the lowest byte in b[0], so the swapped
        /// layout writes the low word and then the high word, each high byte first.
        /// </summary>
        public override void Pack(byte[] array, ref uint offset)
        {
            var b = BitConverter.GetBytes(Value);

            if (BigEndian)
            {
                array[offset++] = b[1];
                array[offset++] = b[0];
                array[offset++] = b[3];
                array[offset++] = b[2];
            }
            else
            {
                array[offset++] = b[0];
                array[offset++] = b[1];
                array[offset++] = b[2];
                array[offset++] = b[3];
            }
        }

        /// <summary>
        /// Reverses Pack's byte order so a packed value unpacks to the same float. It reads four
        /// bytes from offset, which must be within the array.
        /// </summary>
        public override void UnPack (byte[] array, ref uint offset)
        {
	        var b = new byte[4];
	        if (BigEndian)
	        {
		        b[1] = array[offset++];
		        b[0] = array[offset++];
		        b[3] = array[offset++];
		        b[2] = array[offset++];
	        }
	        else
	        {
		        b[0] = array[offset++];
		        b[1] = array[offset++];
		        b[2] = array[offset++];
		        b[3] = array[offset++];
	        }

	        Value = BitConverter.ToSingle(b, 0);
        }
    }
}
