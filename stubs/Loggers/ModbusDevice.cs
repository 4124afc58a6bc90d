// Part of the stand-in loggers (not real device firmware): Modbus RTU framing with CRC, carried
// raw over TCP as the agent's NetworkPortManager sends it, for the LC4 and GeoNet stand-ins.
using System;
using System.Collections.Generic;
using System.IO;

namespace Stubs.Loggers
{
    /// <summary>
    /// Answers Modbus RTU functions 03/04 (read), 06 (write one) and 16 (write many) on a 16-bit
    /// register map that the device class defines. A frame with a bad CRC is dropped; a register
    /// outside the map gets exception 02, an unknown function exception 01.
    /// </summary>
    public abstract class ModbusDevice : Device
    {
        /// <summary>
        /// Reads <paramref name="count"/> registers; throws ArgumentOutOfRangeException outside the map.
        /// </summary>
        protected abstract ushort[] ReadRegisters(ushort start, int count);

        /// <summary>
        /// Writes registers; throws ArgumentOutOfRangeException outside the map.
        /// </summary>
        protected abstract void WriteRegisters(ushort start, ushort[] values);

        public override void Serve(Stream stream)
        {
            var received = new List<byte>();
            var buffer = new byte[1024];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (var i = 0; i < count; i++)
                {
                    received.Add(buffer[i]);
                }
                int length;
                while ((length = FrameLength(received)) > 0 && received.Count >= length)
                {
                    var frame = received.GetRange(0, length).ToArray();
                    received.RemoveRange(0, length);
                    if (Crc(frame, frame.Length) != 0)
                    {
                        received.Clear();
                        break;
                    }
                    byte[] reply;
                    lock (Sync)
                    {
                        CatchUp();
                        reply = Answer(frame);
                    }
                    stream.Write(reply, 0, reply.Length);
                }
            }
        }

        /// <summary>
        /// The length of the request at the start of the buffer, or 0 while it is still unknown.
        /// </summary>
        private static int FrameLength(List<byte> received)
        {
            if (received.Count < 2)
            {
                return 0;
            }
            if (received[1] == 0x10)
            {
                return received.Count < 7 ? 0 : 9 + received[6];
            }
            return 8;
        }

        private byte[] Answer(byte[] frame)
        {
            var function = frame[1];
            var start = (ushort)(frame[2] << 8 | frame[3]);
            var count = (ushort)(frame[4] << 8 | frame[5]);
            try
            {
                switch (function)
                {
                    case 0x03:
                    case 0x04:
                        var values = ReadRegisters(start, count);
                        var reply = new byte[3 + 2 * values.Length];
                        reply[0] = frame[0];
                        reply[1] = function;
                        reply[2] = (byte)(2 * values.Length);
                        for (var i = 0; i < values.Length; i++)
                        {
                            reply[3 + 2 * i] = (byte)(values[i] >> 8);
                            reply[4 + 2 * i] = (byte)values[i];
                        }
                        return WithCrc(reply);
                    case 0x06:
                        WriteRegisters(start, new[] { count });
                        return WithCrc(new[] { frame[0], function, frame[2], frame[3], frame[4], frame[5] });
                    case 0x10:
                        var words = new ushort[count];
                        for (var i = 0; i < count && 8 + 2 * i < frame.Length - 2; i++)
                        {
                            words[i] = (ushort)(frame[7 + 2 * i] << 8 | frame[8 + 2 * i]);
                        }
                        WriteRegisters(start, words);
                        return WithCrc(new[] { frame[0], function, frame[2], frame[3], frame[4], frame[5] });
                    default:
                        return WithCrc(new[] { frame[0], (byte)(function | 0x80), (byte)0x01 });
                }
            }
            catch (ArgumentOutOfRangeException)
            {
                return WithCrc(new[] { frame[0], (byte)(function | 0x80), (byte)0x02 });
            }
        }

        private static byte[] WithCrc(byte[] message)
        {
            var crc = Crc(message, message.Length);
            var frame = new byte[message.Length + 2];
            Array.Copy(message, frame, message.Length);
            frame[message.Length] = (byte)crc;
            frame[message.Length + 1] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>
        /// CRC-16/MODBUS (start 0xFFFF, polynomial 0xA001), sent low byte first; 0 over a whole
        /// frame that ends with its CRC.
        /// </summary>
        private static ushort Crc(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (var i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// Writes a 16-bit value big-endian into a byte image.
        /// </summary>
        protected static void Put16(byte[] image, int offset, int value)
        {
            image[offset] = (byte)(value >> 8);
            image[offset + 1] = (byte)value;
        }

        protected static int Get16(byte[] image, int offset)
        {
            return image[offset] << 8 | image[offset + 1];
        }

        /// <summary>
        /// Writes a 32-bit value big-endian (high word first).
        /// </summary>
        protected static void Put32(byte[] image, int offset, uint value)
        {
            Put16(image, offset, (int)(value >> 16));
            Put16(image, offset + 2, (int)(value & 0xFFFF));
        }

        /// <summary>
        /// Writes a float as IEEE bytes, most significant first.
        /// </summary>
        protected static void PutFloat(byte[] image, int offset, float value)
        {
            Put32(image, offset, BitConverter.ToUInt32(BitConverter.GetBytes(value), 0));
        }
    }
}
