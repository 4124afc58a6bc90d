namespace Modbus
{
    /// <summary>
    /// CRC-16/MODBUS (initial value 0xFFFF, reflected polynomial 0xA001), sent low byte first. Taken
    /// over a frame that ends with its own CRC, it gives zero.
    /// </summary>
    public static class ModbusCRC
    {
        public static ushort GetCRC(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// A new array: the data followed by its CRC, low byte first.
        /// </summary>
        public static byte[] AppendCRC(byte[] data)
        {
            var crc = GetCRC(data);
            var frame = new byte[data.Length + 2];
            System.Buffer.BlockCopy(data, 0, frame, 0, data.Length);
            frame[data.Length] = (byte)(crc & 0xFF);
            frame[data.Length + 1] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>
        /// True when the frame ends with the right CRC of the bytes before it.
        /// </summary>
        public static bool VerifyChecksum(byte[] frame)
        {
            return frame != null && frame.Length > 2 && GetCRC(frame) == 0;
        }
    }
}
