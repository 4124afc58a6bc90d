/*
 * These tests check the protocol code end to end over real loopback sockets. The Modbus RTU tests
 * drive the LC4 transport against LoopbackRtuDevice, a background thread that accepts one
 * connection and answers frames from a register dictionary shared with the test, which reads it
 * back afterwards. The device can also be told to corrupt, reject or ignore requests. Other tests
 * check that an LC2 network connection reset by the peer is survived, that LC2 array lines are
 * parsed in two date layouts, and that numeric fields pack and unpack in each 32-bit byte order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Agent.Core.SensorNetworks;
using GarveVio.LC4.Proxy.DataFieldTypes;
using GarveVio.LC4.Proxy.Transport;
using GK_LC_Lib;
using Modbus;
using ProtocolHelper.DataFieldTypes;
using ProtocolHelper.Exceptions;
using ProtocolHelper.TCP;
using Xunit;

namespace Agent.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void ModbusRtuReadsAndWritesGoOutWithCrcAndRepliesAreParsed()
        {
            // the usual Modbus examples: read 10 registers from 0, write 3 to register 1 (unit 1)
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCD }, new ReadBlockQuery(1, 0, 10).AsBytes());
            // Frames are unit, function, then two big-endian 16-bit words (register and count, or
            // register and value), then the two CRC bytes.
            Assert.Equal(new byte[] { 0x01, 0x06, 0x00, 0x01, 0x00, 0x03, 0x98, 0x0B }, new PresetSingleRegisterQuery(1, 1, 3).AsBytes());

            // 0x8005 has its high bit set, so the read must come back as a negative short rather
            // than a widened 32773.
            var registers = new Dictionary<ushort, ushort> { [32140] = 0x8005 };
            using (var device = new LoopbackRtuDevice(registers, null))
            using (var transport = new LC4Transport(new NetworkPortManager("127.0.0.1", device.Port)))
            {
                Assert.Equal(unchecked((short)0x8005), transport.ReadSingleRegister(1, 32140, 3, 500));
                transport.WriteSingleRegister(1, 32139, 7, 3, 500);
                // The four bytes become two big-endian registers: 0x0018 = 24 at 32142 and 0x0105
                // at 32143, which the device stores through its function 0x10 branch.
                Assert.True(transport.WriteBlock(1, 32142, new byte[] { 0, 24, 1, 5 }, 3, 500));
            }
            // The device thread wrote these entries before sending each reply, so they are in
            // place once the transport has its answers and is disposed.
            Assert.Equal(7, registers[32139]);
            Assert.Equal(24, registers[32142]);
            Assert.Equal(0x0105, registers[32143]);
        }

        /// <summary>
        /// Each fault string sets how LoopbackRtuDevice misbehaves, and the transport must turn
        /// each into InvalidDeviceResponseException with the given message, exception code 2 being
        /// reported as ILLEGAL_ADDRESS.
        /// </summary>
        [Theory]
        [InlineData("crc", "bad crc")]
        [InlineData("exception", "ILLEGAL_ADDRESS")]
        [InlineData("silent", "no response")]
        public void ModbusRtuReplyThatFailsIsRejected(string fault, string error)
        {
            using (var device = new LoopbackRtuDevice(new Dictionary<ushort, ushort>(), fault))
            using (var transport = new LC4Transport(new NetworkPortManager("127.0.0.1", device.Port)))
            {
                var e = Assert.Throws<InvalidDeviceResponseException>(() => transport.ReadSingleRegister(1, 32140, 2, 200));
                Assert.Equal(error, e.Message);
            }
        }

        [Fact]
        public void AnLC2ConnectionResetByTheLoggerDoesNotEndTheProgram()
        {
            // Port 0 lets the system choose a free port, read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var transport = new GK_LC_Lib.SimplifiedComm.NetworkTransport("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            // Open connects before AcceptSocket runs; the listener queues the connection until it
            // is accepted.
            transport.Open();
            using (var logger = listener.AcceptSocket())
                logger.LingerState = new LingerOption(true, 0); // closing resets the connection
            // The transport's pending receive ends on a pool thread meanwhile.
            Thread.Sleep(500);
            // The test passes simply by reaching here without the failed receive bringing the
            // process down.
            transport.Close();
            listener.Stop();
        }

        [Fact]
        public void LC2ArrayLinesAreParsedInTheLoggersLayouts()
        {
            // Julian layout: 032 is the 32nd day of 2024, 1 February, and 1430 with 05 gives
            // 14:30:05 local time, compared after conversion to UTC.
            var julian = new LC2ArrayData("LOG1,2024,032,1430,05,3.61,21.5,2543.2,-999999.0,21.3,-99.9,17",
                DateFormat.Type.Julian, TimeFormat.Type.HHMMSS, true, 2);
            Assert.Equal(new DateTime(2024, 2, 1, 14, 30, 5, DateTimeKind.Local).ToUniversalTime(), julian.GetReadingDateTimeUtc());
            Assert.Equal("LOG1", julian.Id);
            Assert.Equal(17, julian.ArrayNum);
            Assert.Equal(3.61f, julian.GetBatteryVoltage());
            // The Julian form carries no aux battery field, so it reads as null.
            Assert.Null(julian.GetAuxBatteryVoltage());
            var reading = julian.GetLCDataReading(Guid.Empty);
            // The expected reading is a float literal widened to double, so the parsed value must
            // pass through float; the -999999.0 and -99.9 markers come back as null.
            Assert.Equal(new double?[] { 2543.2f, null }, reading.Readings);
            Assert.Equal(new float?[] { 21.3f, null }, reading.Thermistors);

            // This line has no id or array number field, so the 9 passed in becomes ArrayNum, and
            // 12.5 after the seconds is read as the aux battery voltage.
            var dated = new LC2ArrayData("2024,02,01,14,30,05,12.5,20.0,1000.0,20.5", DateFormat.Type.yyyy_MM_dd, TimeFormat.Type.HH_MM_SS, false, 1, 9);
            Assert.Equal(julian.GetReadingDateTimeUtc(), dated.GetReadingDateTimeUtc());
            Assert.Equal(12.5f, dated.GetAuxBatteryVoltage());
            Assert.Equal(9, dated.ArrayNum);

            // A line with too few fields for its layout is rejected.
            Assert.Throws<ApplicationException>(() => new LC2ArrayData("2024,032,1430,05,3.6,21.5,2543.2", DateFormat.Type.Julian, TimeFormat.Type.HHMMSS, false, 1));
            // the type table's module names are the logger types the status command reports, shown by the main name
            var x4 = LC2DeviceTypeInfo.LC2DeviceTypeToTypeInfo[DeviceType.LC2Mux4CH];
            Assert.Equal(4, x4.NumSensors);
            Assert.Equal("LC2x4", x4.Type);
        }

        /// <summary>
        /// 0x11223344 in each order: big-endian; fully reversed; bytes big-endian within each word
        /// but low word first; high word first with the bytes in each word reversed.
        /// </summary>
        [Theory]
        [InlineData(Int32ByteOrder.BigEndian, new byte[] { 0x11, 0x22, 0x33, 0x44 })]
        [InlineData(Int32ByteOrder.LittleEndian, new byte[] { 0x44, 0x33, 0x22, 0x11 })]
        [InlineData(Int32ByteOrder.HighByteFirstReverseWords, new byte[] { 0x33, 0x44, 0x11, 0x22 })]
        [InlineData(Int32ByteOrder.LittleEndianWordSwappedBytes, new byte[] { 0x22, 0x11, 0x44, 0x33 })]
        public void FieldsPackAndUnpackInTheirByteOrder(Int32ByteOrder order, byte[] wire)
        {
            Assert.Equal(wire, new LongDataField(order) { Value = 0x11223344 }.AsBytes());
            var number = new LongDataField(order);
            // UnPack advances offset by the bytes it consumed, so fields read in sequence from one
            // buffer; the array below relies on this.
            uint offset = 0;
            number.UnPack(wire, ref offset);
            Assert.Equal(0x11223344u, number.Value);
            Assert.Equal(4u, offset);

            // a float whose IEEE bits are 0x11223344, alone and in an LC4 float array
            var value = BitConverter.ToSingle(BitConverter.GetBytes(0x11223344), 0);
            Assert.Equal(wire, new FloatOrderField(order) { Value = value }.AsBytes());
            var array = new FloatArrayDataField(new float[2], order);
            offset = 0;
            // Two copies of the wire bytes, so each array element is read in the same order.
            array.UnPack(wire.Concat(wire).ToArray(), ref offset);
            Assert.Equal(new[] { value, value }, array.Value);
            // the GeoNet proxy's float: BigEndian swaps the bytes in each word, else it is little-endian
            if (order == Int32ByteOrder.HighByteFirstReverseWords || order == Int32ByteOrder.LittleEndian)
            {
                var proxyFloat = new global::GarveVio.Proxy.DataFieldTypes.FloatField(order == Int32ByteOrder.HighByteFirstReverseWords) { Value = value };
                Assert.Equal(wire, proxyFloat.AsBytes());
                offset = 0;
                proxyFloat.UnPack(wire, ref offset);
                Assert.Equal(value, proxyFloat.Value);
            }

            // the first word alone, in the byte order the long uses within its words
            var firstWord = (ushort)(wire[0] == 0x11 || wire[0] == 0x22 ? 0x1122 : 0x3344);
            // The flag is true when the word's high byte comes first; for the word-swapped
            // little-endian order, 22 11 gives 0x1122 with false, packing back to 22 11.
            Assert.Equal(wire.Take(2), new UInt16DataField(wire[0] == 0x11 || wire[0] == 0x33) { Value = firstWord }.AsBytes());
        }

        /// <summary>
        /// A device on a loopback port that answers Modbus RTU frames (03, 06, 10) from a register
        /// map, as an LC4 reached by host:port does; a fault spoils the CRC, answers with exception
        /// code 2 or stays silent.
        /// </summary>
        private sealed class LoopbackRtuDevice : IDisposable
        {
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly Dictionary<ushort, ushort> _registers;
            /// <summary>
            /// Null gives normal answers; "crc", "exception" and "silent" select the misbehaviour.
            /// </summary>
            private readonly string _fault;

            public LoopbackRtuDevice(Dictionary<ushort, ushort> registers, string fault)
            {
                _registers = registers;
                _fault = fault;
                _listener.Start();
                // A background thread so a blocked accept or read never keeps the test process
                // alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

            private void Serve()
            {
                // The loop has no exit of its own; it ends when a read or write throws.
                try
                {
                    using (var client = _listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        while (true)
                        {
                            // Seven bytes reach the byte-count field at index 6 of a 0x10 frame,
                            // which is 9 + count bytes long; 03 and 06 frames are 8. Writing 4
                            // bytes gives 13.
                            var frame = Read(stream, 7);
                            frame = frame.Concat(Read(stream, (frame[1] == 0x10 ? 9 + frame[6] : 8) - 7)).ToArray();
                            // A silent device or a frame with a bad CRC gets no answer, so the
                            // transport must time out.
                            if (_fault == "silent" || !ModbusCRC.VerifyChecksum(frame))
                                continue;
                            var reply = Answer(frame);
                            if (_fault == "crc")
                                reply[reply.Length - 1] ^= 0xFF;
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    // the transport or the listener closed
                }
            }

            private byte[] Answer(byte[] frame)
            {
                // The second word is the count for 03 and 0x10 but the value for 06.
                var register = (ushort)(frame[2] << 8 | frame[3]);
                var count = (ushort)(frame[4] << 8 | frame[5]);
                if (_fault == "exception")
                    return ModbusCRC.AppendCRC(new byte[] { frame[0], (byte)(frame[1] | 0x80), 0x02 });
                switch (frame[1])
                {
                    case 0x03:
                        var reply = new List<byte> { frame[0], 0x03, (byte)(2 * count) };
                        for (var i = 0; i < count; i++)
                        {
                            // Unset registers read as 0, since TryGetValue leaves value at its
                            // default.
                            _registers.TryGetValue((ushort)(register + i), out var value);
                            reply.Add((byte)(value >> 8));
                            reply.Add((byte)value);
                        }
                        return ModbusCRC.AppendCRC(reply.ToArray());
                    case 0x06:
                        _registers[register] = count;
                        // A 06 reply echoes the request, which already carries a valid CRC.
                        return frame;
                    default:
                        // Any other function is treated as 0x10: data starts at index 7, after the
                        // byte count, and the reply is the first six bytes with a new CRC.
                        for (var i = 0; i < count; i++)
                            _registers[(ushort)(register + i)] = (ushort)(frame[7 + 2 * i] << 8 | frame[8 + 2 * i]);
                        return ModbusCRC.AppendCRC(frame.Take(6).ToArray());
                }
            }

            /// <summary>
            /// A stream read may return fewer bytes than asked, so it loops; zero means the peer
            /// closed, which ends Serve.
            /// </summary>
            private static byte[] Read(Stream stream, int count)
            {
                var bytes = new byte[count];
                for (var got = 0; got < count;)
                {
                    var read = stream.Read(bytes, got, count - got);
                    if (read == 0)
                        throw new IOException("closed");
                    got += read;
                }
                return bytes;
            }

            /// <summary>
            /// Stopping the listener ends a pending accept; an accepted connection ends when the
            /// transport closes its side.
            /// </summary>
            public void Dispose()
            {
                _listener.Stop();
            }
        }
    }
}
