// Stand-in for a real GeoNet network supervisor with a few wireless nodes, not its firmware: it
// answers the Modbus RTU frames of 014 GeoNetSupervisorProxy / NodeProxyBase.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stubs.Loggers
{
    /// <summary>
    /// Register map as 014's Transport enums lay it out. Page register 3607 selects what a read
    /// reaches: page 0 (and the unlock page 0x6E0C) the tables — global 0x0E00, metadata 0x0E18,
    /// network 0x0E38, current data 0x0E77, node records 3709 + 20i; any other page p the
    /// extended register (p &lt;&lt; 16) + r, where the data arrays lie from 0x040000 on, 16
    /// registers (32 bytes) each. Every scan each node adds its 0xD0 and 0xD1 arrays at the
    /// write address. Node record 0 is the supervisor itself, which adds its base array only.
    /// The clock runs in local time: UTC plus the time-zone offset in 3603. The last MEMS-count
    /// nodes are MEMS tilt strings (node type MEMSX) of MemsDrops drops, which add 0xD1 on (two drops an array).
    /// </summary>
    public class GeoNetSupervisor : ModbusDevice
    {
        private const ushort Page = 3607;
        private const ushort UnlockPage = 0x6E0C;
        private const ushort Clock = 3604;
        private const ushort TimeZone = 3603;
        private const ushort ScanRate = 3602;
        private const ushort MetaScanRate = 3622;
        private const ushort ReadAddress = 3609;
        private const ushort WriteAddress = 3611;
        private const ushort StartAddress = 3613;
        private const ushort DataCount = 3615;
        private const ushort RadioOptions = 3640;
        private const ushort NodeCount = 3650;
        private const ushort CurrentData = 3703;
        private const ushort FirstNodeInfo = 3709;
        private const uint FirstDataArray = 0x040000;
        private const uint LastDataArray = 0x010BFFFF;
        private const uint RingArrays = (LastDataArray - FirstDataArray + 1) / 16;
        private const int NodeVersion = 800;
        private const int MemsDrops = 4;

        private readonly ushort[] _registers = new ushort[0x10000];
        private readonly Dictionary<uint, ushort[]> _arrays = new Dictionary<uint, ushort[]>();
        private readonly uint[] _nodeSerials;
        private readonly ushort[] _nodeArrayNumbers;
        private readonly int _memsNodes;

        /// <summary>
        /// With an image directory, also writes the memory image of the network as it stands at
        /// the start there (see WriteImage).
        /// </summary>
        public GeoNetSupervisor(uint serialNumber, int nodes, string imageDirectory = null, int memsNodes = 0)
        {
            _memsNodes = memsNodes;
            _nodeSerials = new uint[Math.Max(0, nodes) + 1];
            _nodeArrayNumbers = new ushort[_nodeSerials.Length];
            for (var i = 0; i < _nodeSerials.Length; i++)
            {
                _nodeSerials[i] = serialNumber + (uint)i;
            }
            _registers[3584] = NodeVersion;         // firmware major
            SetLong(3587, 8000000, false);          // oscillator frequency, high word first
            _registers[3591] = 150;                 // supervisor slot time
            _registers[3592] = 50;                  // node slot time
            _registers[3593] = 0x5009;              // configuration: supervisor type, Modbus, IsNetSuper
            _registers[3597] = 12;                  // radio channel
            SetLong(3599, serialNumber, false);     // serial number, high word first
            _registers[3601] = 1000;                // Modbus timeout
            _registers[ScanRate] = 10;              // scan interval in minutes
            _registers[MetaScanRate] = 10;
            SetLong(ReadAddress, FirstDataArray, true);
            SetLong(WriteAddress, FirstDataArray, true);
            SetLong(StartAddress, FirstDataArray, true);
            _registers[3620] = 1;                   // boot count
            _registers[3631] = 3600;                // deploy period in seconds
            _registers[3632] = 950;                 // deploy off time, 1/100 s
            _registers[3633] = 1300;                // deploy on time, ms
            _registers[3634] = 17950;               // normal off time, 1/100 s
            _registers[3635] = 1300;                // normal on time, ms
            _registers[RadioOptions] = 0x0102;      // 900 MHz radio, normal mode
            _registers[3641] = 0x1234;              // network id
            SetAddress(3642, 0x0013A20000000000UL | serialNumber);
            SetAddress(3646, 0x0013A20000000000UL | serialNumber);
            _registers[NodeCount] = (ushort)_nodeSerials.Length;
            _registers[3655] = 'C' | 'H' << 8;      // AT parameter "CH": the channel
            SetLong(3656, 12, true);
            _registers[3658] = 'I' | 'D' << 8;      // AT parameter "ID": the network id
            SetLong(3659, 0x1234, true);
            for (var i = 0; i < _nodeSerials.Length; i++)
            {
                NodeRecord(i, Now);
            }
            // The network has been scanning for the last hour when the stand-in starts.
            ScanSince(Now.AddHours(-1));
            if (imageDirectory != null)
            {
                WriteImage(imageDirectory);
            }
        }

        /// <summary>
        /// Writes what a memory dump of the supervisor holds, for 014 SupervisorMemoryProxy (a
        /// file:/// network): the register tables from 0x0E00 on in &lt;serial&gt;_ram.bin, and the
        /// data arrays 0 to data count - 1 in &lt;serial&gt;_0.bin, 32 bytes each, as on the wire.
        /// </summary>
        private void WriteImage(string directory)
        {
            var serial = GetLong(3599, false);
            var image = new byte[2 * (FirstNodeInfo + 20 * (_nodeSerials.Length + 1) - 0x0E00)];
            CatchUp();
            RefreshLiveRegisters();
            for (var r = 0; r < image.Length / 2; r++)
            {
                Put16(image, 2 * r, _registers[0x0E00 + r]);
            }
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(directory, serial + "_ram.bin"), image);
            var arrays = new byte[32 * GetLong(DataCount, true)];
            for (var a = 0; a < arrays.Length / 32; a++)
            {
                for (var w = 0; w < 16; w++)
                {
                    Put16(arrays, 32 * a + 2 * w, _arrays[(uint)a][w]);
                }
            }
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(directory, serial + "_0.bin"), arrays);
        }

        protected override bool Logging => true;

        protected override int ScanSeconds => 60 * Math.Max((ushort)1, _registers[ScanRate]);

        private int TimeZoneMinutes => (short)_registers[TimeZone];

        private DateTime LocalNow => Now.AddMinutes(TimeZoneMinutes);

        public override string Describe()
        {
            return string.Format("GeoNet supervisor serial {0} with nodes {1}", GetLong(3599, false), string.Join(", ", _nodeSerials.Skip(1)));
        }

        private uint GetLong(ushort register, bool lowWordFirst)
        {
            return lowWordFirst
                ? (uint)(_registers[register + 1] << 16 | _registers[register])
                : (uint)(_registers[register] << 16 | _registers[register + 1]);
        }

        private void SetLong(ushort register, uint value, bool lowWordFirst)
        {
            _registers[register] = (ushort)(lowWordFirst ? value : value >> 16);
            _registers[register + 1] = (ushort)(lowWordFirst ? value >> 16 : value);
        }

        /// <summary>
        /// A 64-bit radio address in four registers, low word first.
        /// </summary>
        private void SetAddress(ushort register, ulong address)
        {
            for (var i = 0; i < 4; i++)
            {
                _registers[register + i] = (ushort)(address >> (16 * i));
            }
        }

        protected override ushort[] ReadRegisters(ushort start, int count)
        {
            var page = _registers[Page] == UnlockPage ? 0u : _registers[Page];
            if (count < 1 || count > 125)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            RefreshLiveRegisters();
            var values = new ushort[count];
            for (var i = 0; i < count; i++)
            {
                var register = (uint)(start + i);
                if (register == Page || page == 0)
                {
                    values[i] = _registers[register & 0xFFFF];
                    continue;
                }
                var address = (page << 16) + register;
                ushort[] array;
                values[i] = address >= FirstDataArray && address <= LastDataArray
                    && _arrays.TryGetValue((address - FirstDataArray) / 16, out array)
                    ? array[(address - FirstDataArray) % 16]
                    : (ushort)0xFFFF;
            }
            return values;
        }

        /// <summary>
        /// The clock (local time, bytes minute, second, day, hour, year - 2000, month), the
        /// minute of the day and the supervisor's own battery, temperatures and signal.
        /// </summary>
        private void RefreshLiveRegisters()
        {
            var local = LocalNow;
            _registers[Clock] = (ushort)(local.Minute << 8 | local.Second);
            _registers[Clock + 1] = (ushort)(local.Day << 8 | local.Hour);
            _registers[Clock + 2] = (ushort)((local.Year - 2000) << 8 | local.Month);
            _registers[3595] = (ushort)(local.Hour * 60 + local.Minute);
            var now = Now;
            _registers[CurrentData] = (ushort)Wave(now, 7, 2700, 30);         // battery, 2800 = 3.3 V
            _registers[CurrentData + 1] = (ushort)Wave(now, 5, 294, 2);        // logger temperature, K
            _registers[CurrentData + 2] = (ushort)Wave(now, 6, 2100, 150);     // sensor temperature, C * 100
            _registers[CurrentData + 3] = 0;                                   // vibrating-wire counts
            _registers[CurrentData + 4] = (ushort)Wave(now, 4, 85, 5);         // signal, %
            _registers[CurrentData + 5] = (ushort)(local.Second);
        }

        protected override void WriteRegisters(ushort start, ushort[] values)
        {
            var countBefore = GetLong(DataCount, true);
            for (var i = 0; i < values.Length; i++)
            {
                _registers[(start + i) & 0xFFFF] = values[i];
            }
            bool Wrote(ushort register) => start <= register && start + values.Length > register;
            if (Wrote(Clock) || Wrote(Clock + 2))
            {
                var local = new DateTime((_registers[Clock + 2] >> 8) + 2000, _registers[Clock + 2] & 0xFF,
                    _registers[Clock + 1] >> 8, _registers[Clock + 1] & 0xFF, _registers[Clock] >> 8, _registers[Clock] & 0xFF);
                SetClock(DateTime.SpecifyKind(local.AddMinutes(-TimeZoneMinutes), DateTimeKind.Utc));
            }
            if (Wrote(ScanRate))
            {
                _registers[MetaScanRate] = _registers[ScanRate];
            }
            if (Wrote(MetaScanRate))
            {
                _registers[ScanRate] = _registers[MetaScanRate];
            }
            if (Wrote(RadioOptions))
            {
                // The new mode takes effect; the refresh request is done.
                _registers[RadioOptions] &= 0xFDFF;
            }
            if (Wrote(DataCount) && countBefore != 0 && GetLong(DataCount, true) == 0)
            {
                _arrays.Clear();
            }
            if (Wrote(3594))
            {
                // The scan alarm was set: the network scans now.
                Record(Now);
            }
        }

        /// <summary>
        /// One scan: each node adds its base array (0xD0) and its readings array (0xD1) at the
        /// write address, which moves on through the ring, and the data count grows.
        /// </summary>
        protected override void Record(DateTime time)
        {
            for (var i = 0; i < _nodeSerials.Length; i++)
            {
                var arrays = IsMems(i)
                    ? new[] { NodeRecord(i, time).Skip(8).ToArray() }.Concat(Enumerable.Range(1, MemsDrops / 2).Select(p => MemsArray(i, time, p))).ToArray()
                    : new[] { NodeRecord(i, time).Skip(8).ToArray(), ReadingsArray(i, time) }.Take(i == 0 ? 1 : 2).ToArray();
                foreach (var array in arrays)
                {
                    var writeAddress = GetLong(WriteAddress, true);
                    if (writeAddress < FirstDataArray || writeAddress > LastDataArray)
                    {
                        writeAddress = FirstDataArray;
                    }
                    var words = new ushort[16];
                    for (var w = 0; w < 16; w++)
                    {
                        words[w] = (ushort)Get16(array, 2 * w);
                    }
                    var index = (writeAddress - FirstDataArray) / 16;
                    _arrays[index] = words;
                    SetLong(WriteAddress, FirstDataArray + 16 * ((index + 1) % RingArrays), true);
                    SetLong(DataCount, GetLong(DataCount, true) + 1, true);
                }
            }
        }

        /// <summary>
        /// A 32-byte array: code, serial number (low word first), local time (bytes minute,
        /// second, day, hour, year - 2000, month), then the 20 payload bytes.
        /// </summary>
        private byte[] DataArray(int code, uint serial, DateTime time)
        {
            var array = new byte[32];
            Put16(array, 0, code);
            Put16(array, 2, (int)(serial & 0xFFFF));
            Put16(array, 4, (int)(serial >> 16));
            var local = time.AddMinutes(TimeZoneMinutes);
            byte[] clock = { (byte)local.Minute, (byte)local.Second, (byte)local.Day, (byte)local.Hour, (byte)(local.Year - 2000), (byte)local.Month };
            Array.Copy(clock, 0, array, 6, 6);
            return array;
        }

        /// <summary>
        /// A float as the nodes of this firmware keep it: low word first, each word most
        /// significant byte first.
        /// </summary>
        private static void PutNodeFloat(byte[] array, int offset, double value)
        {
            var bits = BitConverter.ToUInt32(BitConverter.GetBytes((float)value), 0);
            Put16(array, offset, (int)(bits & 0xFFFF));
            Put16(array, offset + 2, (int)(bits >> 16));
        }

        /// <summary>
        /// Takes node i's status and puts it in its node record (3709 + 20i): the radio address,
        /// then the base array 0xD0 with configuration (the supervisor or a vibrating-wire node), battery (ADC counts),
        /// signal (%), logger temperature (C), reading, thermistor (ADC counts), aux battery,
        /// firmware version and the node's array number. Returns the 40 bytes.
        /// </summary>
        private byte[] NodeRecord(int i, DateTime time)
        {
            var serial = _nodeSerials[i];
            var record = new byte[40];
            for (var b = 0; b < 4; b++)
            {
                Put16(record, 2 * b, (int)((0x0013A20000000000UL | serial) >> (16 * b)));
            }
            DataArray(0xD0, serial, time).CopyTo(record, 8);
            Put16(record, 20, i == 0 ? _registers[3593] : IsMems(i) ? 0x4000 : 0x3000);
            Put16(record, 22, (int)Wave(time, 7 + i, 11800, 130));    // 16384 steps of 2.5 V on a 2:1 divider: 3.6 V
            Put16(record, 24, (int)Wave(time, 4 + i, 80, 10));
            Put16(record, 26, (int)Wave(time, 5 + i, 21, 3));
            PutNodeFloat(record, 28, Wave(time, i, 2500 + 150 * i, 30));
            Put16(record, 32, (int)Wave(time, 3 + i, 5000, 150));    // about 20 C on a 3 kOhm thermistor
            Put16(record, 34, 0);
            Put16(record, 36, NodeVersion);
            Put16(record, 38, ++_nodeArrayNumbers[i]);
            for (var w = 0; w < 20; w++)
            {
                _registers[FirstNodeInfo + 20 * i + w] = (ushort)Get16(record, 2 * w);
            }
            return record;
        }

        /// <summary>
        /// The readings array 0xD1 of a one-channel vibrating-wire node: readings 1-3 (floats,
        /// -999999 where the channel is missing), then thermistors 1-3 (ADC counts).
        /// </summary>
        private byte[] ReadingsArray(int i, DateTime time)
        {
            var array = DataArray(0xD1, _nodeSerials[i], time);
            PutNodeFloat(array, 12, Wave(time, i, 2500 + 150 * i, 30));
            PutNodeFloat(array, 16, -999999);
            PutNodeFloat(array, 20, -999999);
            Put16(array, 24, (int)Wave(time, 3 + i, 5000, 150));    // about 20 C on a 3 kOhm thermistor
            return array;
        }

        private bool IsMems(int i)
        {
            return i > 0 && i >= _nodeSerials.Length - _memsNodes;
        }

        /// <summary>
        /// The MEMS array 0xD0 + p: for drops 2p-1 and 2p the tilts of axis A and axis B (floats,
        /// degrees), then the two drops' temperatures (C * 100).
        /// </summary>
        private byte[] MemsArray(int i, DateTime time, int p)
        {
            var array = DataArray(0xD0 + p, _nodeSerials[i], time);
            for (var d = 2 * p - 1; d <= 2 * p; d++)
            {
                var offset = 12 + 8 * (d + 1 - 2 * p);
                PutNodeFloat(array, offset, Wave(time, 10 * i + d, 0.2 * d, 0.05));
                PutNodeFloat(array, offset + 4, Wave(time, 10 * i + d + 5, -0.1 * d, 0.05));
                Put16(array, 28 + 2 * (d + 1 - 2 * p), (int)Wave(time, 5 + i + d, 1800, 50));
            }
            return array;
        }
    }
}
