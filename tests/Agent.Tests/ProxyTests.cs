using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Agent.Core.Settings;
using GarveVio.Proxy;
using GarveVio.Proxy.StorageClasses;
using GarveVio.Proxy.Transport;
using Modbus;
using ProtocolHelper.TCP;
using Xunit;

namespace Agent.Tests
{
    public class ProxyTests
    {
        [Fact]
        public void SupervisorDataArraysDownloadIntoPartialRawData()
        {
            // Sample times are plain local wall-clock values; the proxy is expected to return them
            // shifted by the UTC offset register.
            var localStart = new DateTime(2024, 6, 1, 12, 0, 0);
            // Nine records with codes 0xD0 to 0xD8, serials 1000 to 1008, one minute apart and 20
            // raw bytes each starting at the record's index, so every field differs from one
            // record to the next.
            var records = Enumerable.Range(0, 9).Select(i => new PartialRawData
            {
                Code = (ushort)(0xD0 + i),
                SerialNumber = 1000u + (uint)i,
                SampleTime = localStart.AddMinutes(i),
                RawData = Enumerable.Range(i, 20).Select(b => (byte)b).ToArray()
            }).ToList();

            using (var device = new LoopbackSupervisor())
            {
                device.Registers[0x0E00] = 790;         // firmware version
                device.Registers[0x0E10] = 1234;        // serial number, low word
                device.Registers[0x0E13] = 60;          // UTC offset, minutes
                device.Registers[3614] = 0x0004;        // data start 0x040000, high word
                // Each record takes 16 registers from 0x040000, so record 3 starts at 0x040030.
                for (var i = 0; i < records.Count; i++)
                    device.Write(0x040000u + 16u * (uint)i, records[i].AsBytes());

                // The transport connects to the loopback port the supervisor listens on, and
                // SerialNumber below is read through it from register 0x0E10.
                var proxy = new GeoNetSupervisorProxy(new WirelessNetworkTransport(new NetworkPortManager("127.0.0.1", device.Port)));
                Assert.Equal(1234u, proxy.SerialNumber);

                // Ten arrays take two reads (7 + 3); the tenth was never written.
                var arrays = proxy.GetPartialRawDatas(10, 0);
                Assert.Equal(records.Select(r => r.Code), arrays.Take(9).Select(a => a.Code));
                Assert.Equal(1003u, arrays[3].SerialNumber);
                // With the UTC offset register at 60, record 3, written at 12:03, comes back as
                // 11:03.
                Assert.Equal(localStart.AddMinutes(3 - 60), arrays[3].SampleTime);
                Assert.Equal(records[3].RawData, arrays[3].RawData);
                // The tenth slot lies in unwritten paged memory, which reads 0xFFFF, and the proxy
                // must report it as an empty array.
                Assert.True(arrays[9].IsEmptyArray);
                // A page left non-zero would send every later plain register read into paged
                // memory, so the download must reset it.
                Assert.Equal(0, device.Registers[3607]);

                // The second argument is the first array index, so two arrays from index 5 give
                // codes 0xD5 and 0xD6.
                Assert.Equal(new ushort[] { 0xD5, 0xD6 }, proxy.GetPartialRawDatas(2, 5).Select(a => a.Code));
            }
        }

        [Fact]
        public void ConfigurationWordDecodes()
        {
            // The flags, debug level, exit code and node type asserted here are what the proxy
            // decodes from this word for firmware 790; Value must keep the word unchanged.
            var config = ConfigInfo.ConfigInfoFactory(790, 0x1389);
            Assert.True(config.IsNetSuper);
            Assert.True(config.Modbus);
            Assert.False(config.Boost || config.Test || config.OffScan || config.AuxBat || config.Mux || config.Hz900);
            Assert.Equal(0u, config.DebugLevel);
            Assert.Equal(7u, config.LPMExitCode);
            Assert.Equal(ConfigInfo.FirmwareNodeType.Mux, config.GetFirmwareNodeType());
            Assert.Equal(0x1389, config.Value);

            // A reading decodes the word its base array carries.
            var baseArray = new PartialRawData { Code = 0xD0 };
            // Only the second raw byte of the 0xD0 array is set, and that alone must turn on
            // AuxBat in the reading's ConfigValue.
            baseArray.RawData[1] = 0x20;
            Assert.True(new GeoNetFullDataReading { RawDatas = { baseArray } }.ConfigValue.AuxBat);
        }

        [Fact]
        public void HostedProxyTurnsAnErrorReplyIntoAnException()
        {
            // The hosted proxy reads global settings, so every setting is pinned to its default
            // for this test.
            var previous = ApplicationSettings.GetGlobalSettingsProvider();
            ApplicationSettings.SetGlobalSettingsProvider(new DefaultSettings());
            try
            {
                // The first reply carries a read interval of 15; the second is a JSON-RPC error,
                // sent in answer to the next request.
                using (var server = new LoopbackJsonServer(
                    "{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":{\"serialId\":\"123\",\"properties\":{\"nodeType\":\"gateway\",\"firmware\":{\"version\":\"790\"}},\"configuration\":{\"logging\":{\"readInterval\":15},\"geonet\":{}}}}",
                    "{\"jsonrpc\":\"2.0\",\"id\":2,\"error\":{\"code\":-32002,\"message\":\"Unknown token\"}}"))
                {
                    var proxy = new CaltetixHostedDataNetworkProxy(server.Url, "secret", "123");

                    Assert.Equal(15u, proxy.ScanIntervalMinutes);
                    // A second property read sends a new request instead of reusing the first
                    // answer, so it gets the error reply and throws.
                    var error = Assert.Throws<Exception>(() => proxy.ScanIntervalMinutes);
                    Assert.Contains("-32002", error.Message);
                    Assert.Contains("Unknown token", error.Message);
                    // Requests[1] is the body of the failing call, which must name the getLogger
                    // method and carry the API token.
                    Assert.Contains("\"method\":\"getLogger\"", server.Requests[1]);
                    Assert.Contains("\"apiToken\":\"secret\"", server.Requests[1]);
                }
            }
            finally
            {
                ApplicationSettings.SetGlobalSettingsProvider(previous);
            }
        }

        /// <summary>
        /// Modbus RTU registers (unit 1) on a loopback port. Register 3607 is the page: with page p
        /// other than 0, a read of register r reads (p &lt;&lt; 16) + r, where unwritten memory is 0xFFFF.
        /// </summary>
        private sealed class LoopbackSupervisor : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system choose a free port, which Port reads back.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Keyed by full address, page shifted left 16 bits plus register; Serve decides what
            /// unwritten entries read as.
            /// </summary>
            public readonly Dictionary<uint, ushort> Registers = new Dictionary<uint, ushort>();

            public LoopbackSupervisor()
            {
                _listener.Start();
                // A single background thread accepts one client and serves it until that client
                // disconnects; it does not keep the test process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

            /// <summary>
            /// Stores bytes as big-endian registers: the bytes 0x12, 0x34 at address a set register
            /// a to 0x1234, and each further pair goes to the next address.
            /// </summary>
            public void Write(uint address, byte[] bytes)
            {
                for (var i = 0; i < bytes.Length; i += 2)
                    Registers[address + (uint)i / 2] = (ushort)(bytes[i] << 8 | bytes[i + 1]);
            }

            /// <summary>
            /// Register 3607 itself and pages 0 and 0x6E0C map to the bare register number; any
            /// other page p maps register r to (p &lt;&lt; 16) + r, so page 4 and register 0x10
            /// give 0x040010.
            /// </summary>
            private uint Address(int register)
            {
                var page = Registers.TryGetValue(3607, out var p) ? p : 0u;
                return register == 3607 || page == 0 || page == 0x6E0C ? (uint)register : (page << 16) + (uint)register;
            }

            private void Serve()
            {
                try
                {
                    using (var client = _listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        while (true)
                        {
                            // Seven bytes cover unit, function, start and count plus one more
                            // byte. For functions 0x03 and 0x06 that byte is the first CRC byte,
                            // so one more is read. For 0x10 it is the byte count, and that many
                            // data bytes follow plus both CRC bytes.
                            var frame = Read(stream, 7).ToList();
                            frame.AddRange(Read(stream, frame[1] == 0x10 ? frame[6] + 2 : 1));
                            // For function 0x06 the second word is the value to write, not a
                            // count.
                            int start = frame[2] << 8 | frame[3], count = frame[4] << 8 | frame[5];
                            var reply = new List<byte> { frame[0], frame[1] };
                            lock (Registers)
                            {
                                // A read reply is unit, function, byte count and the values, so a
                                // count of 10 gives 20 data bytes.
                                if (frame[1] == 0x03)
                                {
                                    reply.Add((byte)(2 * count));
                                    for (var i = 0; i < count; i++)
                                    {
                                        var address = Address(start + i);
                                        // Unwritten addresses above 0xFFFF read 0xFFFF; lower ones
                                        // read 0.
                                        var value = Registers.TryGetValue(address, out var v) ? v : address > 0xFFFF ? (ushort)0xFFFF : (ushort)0;
                                        reply.Add((byte)(value >> 8));
                                        reply.Add((byte)value);
                                    }
                                }
                                else
                                {
                                    // Function 0x10 writes count registers from the request's data
                                    // bytes; function 0x06 writes one register with the value held
                                    // in the count field.
                                    for (var i = 0; i < (frame[1] == 0x10 ? count : 1); i++)
                                        Registers[Address(start + i)] = frame[1] == 0x10 ? (ushort)(frame[7 + 2 * i] << 8 | frame[8 + 2 * i]) : (ushort)count;
                                    // A write reply echoes the start word and the count or value
                                    // word.
                                    reply.AddRange(frame.Skip(2).Take(4));
                                }
                            }
                            // AppendCRC adds the Modbus CRC computed over the reply bytes built
                            // above.
                            var bytes = ModbusCRC.AppendCRC(reply.ToArray());
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (Exception)
                {
                    // the proxy closed the connection
                }
            }

            /// <summary>
            /// Loops until exactly count bytes have arrived; a closed stream throws
            /// EndOfStreamException, which ends Serve through its catch.
            /// </summary>
            private static byte[] Read(Stream stream, int count)
            {
                var bytes = new byte[count];
                for (var read = 0; read < count;)
                {
                    var n = stream.Read(bytes, read, count - read);
                    if (n == 0)
                        throw new EndOfStreamException();
                    read += n;
                }
                return bytes;
            }

            public void Dispose()
            {
                _listener.Stop();
            }
        }

        /// <summary>
        /// Answers the POSTs to a loopback URL with the given replies in turn and keeps the requests.
        /// </summary>
        private sealed class LoopbackJsonServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly List<string> Requests = new List<string>();

            /// <summary>
            /// A TcpListener on port 0 finds a free port and releases it, and the HttpListener then
            /// takes that port.
            /// </summary>
            public LoopbackJsonServer(params string[] replies)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                probe.Stop();
                _listener.Prefixes.Add(Url);
                _listener.Start();
                new Thread(() =>
                {
                    // Each reply answers exactly one request, in order; after the last reply the
                    // thread ends, and no further request gets an answer.
                    foreach (var reply in replies)
                    {
                        var context = _listener.GetContext();
                        // The body is stored before the reply is written, so it is already in
                        // Requests when the client receives its answer.
                        using (var reader = new StreamReader(context.Request.InputStream))
                            Requests.Add(reader.ReadToEnd());
                        var body = Encoding.UTF8.GetBytes(reply);
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            public string Url { get; }

            public void Dispose()
            {
                _listener.Close();
            }
        }

        /// <summary>
        /// Every setting at its default.
        /// </summary>
        private sealed class DefaultSettings : ISettingsProvider
        {
            /// <summary>
            /// Reads always return the caller's default and writes are discarded, so no read ever
            /// sees an earlier write.
            /// </summary>
            public string GetSetting(string owner, string settingName, string defaultValue) => defaultValue;
            public void UpsertSetting(string owner, string settingName, string value) { }
            public void UpdateSetting(string owner, string settingName, string value) { }
            public void DeleteSetting(string owner, string settingName) { }
            public Setting[] GetAllSettings() => new Setting[0];
            public int GetVersion() => 0;
        }
    }
}
