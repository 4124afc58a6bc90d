// Stand-in for a real LC4 logger, not its firmware: it answers the Modbus RTU frames of
// 010 GarveVioLC4Proxy (control registers on page 7, paged array memory, X reading, clock).
using System;

namespace Stubs.Loggers
{
    /// <summary>
    /// The LC4's memory is one 512 KiB image: register r on page p is the two bytes at
    /// (p &lt;&lt; 16) + 2r. Register 32139 selects the page for reads; writes always go to the
    /// control registers on page 7 (32054 on), where bits of control 1 (32140) and control 2
    /// (32141) act as commands. Array n lies at (n - 1) times the array size of the logger type;
    /// the X reading at byte 0x7F820.
    /// </summary>
    public class Lc4Logger : ModbusDevice
    {
        private const int ControlPage = 7 << 16;
        private const ushort PageRegister = 32139;
        private const ushort Control1 = 32140;
        private const ushort Control2 = 32141;
        private const ushort OutputPosition = 32060;
        private const ushort UserPosition = 32061;
        private const ushort BatteryCounts = 32062;
        private const ushort Clock = 32142;
        private const int XReadingAddress = 0x7F820;

        // Per LC4LoggerType 0-9: vibrating-wire channels, thermistors, array bytes, max arrays.
        private static readonly int[] Gages = { 4, 16, 1, 0, 32, 0, 8, 8, 16, 0 };
        private static readonly int[] Thermistors = { 4, 16, 1, 8, 0, 32, 0, 8, 0, 16 };
        private static readonly int[] ArrayBytes = { 36, 108, 18, 28, 140, 76, 44, 60, 76, 44 };
        private static readonly int[] MaxArrays = { 14500, 4830, 29000, 18640, 3720, 6870, 11860, 8700, 6870, 11860 };

        private readonly byte[] _memory = new byte[8 << 16];
        private int _page = 7;

        public Lc4Logger(uint serialNumber, int loggerType)
        {
            if (loggerType < 0 || loggerType > 9)
            {
                throw new ArgumentException("LC4 type must be 0-9");
            }
            SetReg(32131, 0x0100);                  // hardware revision 1.0
            SetReg(32132, 0x0203);                  // firmware 2.3
            Put32(_memory, ControlPage + 2 * 32133, serialNumber);
            SetReg(PageRegister, 7);
            SetReg(Control1, loggerType);
            SetReg(OutputPosition, 1);
            SetReg(UserPosition, 1);
            SetReg(BatteryCounts, VoltageCounts(3.6, 4.554));
            SetReg(32156, 1);                       // scan interval 0:01:00
            for (var i = 0; i < 32; i++)
            {
                SetReg((ushort)(32178 + i), i < Gages[loggerType] ? 1 : 0);         // vibrating wire
                SetReg((ushort)(32210 + i), i < Thermistors[loggerType] ? 3 : 0);   // 3000 ohm thermistor
                SetReg((ushort)(32345 + 2 * i), 0x3F80);                            // gage factors 1.0, low word first
            }
            SetReg(32151, Mask(Gages[loggerType], 0));
            SetReg(32152, Mask(Gages[loggerType], 16));
            SetReg(32696, Mask(Thermistors[loggerType], 0));
            SetReg(32697, Mask(Thermistors[loggerType], 16));
        }

        private int LoggerType => Reg(Control1) & 0xF;

        protected override bool Logging => (Reg(Control1) & 0x8000) != 0;

        protected override int ScanSeconds => Reg(32155) * 3600 + Reg(32156) * 60 + Reg(32157);

        public override string Describe()
        {
            return string.Format("LC4 logger serial {0} type {1}", (uint)(Reg(32133) << 16 | Reg(32134)), LoggerType);
        }

        private int Reg(ushort register)
        {
            return Get16(_memory, ControlPage + 2 * register);
        }

        private void SetReg(ushort register, int value)
        {
            Put16(_memory, ControlPage + 2 * register, value);
        }

        private static int Mask(int channels, int first)
        {
            return (1 << Math.Max(0, Math.Min(16, channels - first))) - 1;
        }

        private static int VoltageCounts(double volts, double divisor)
        {
            return (int)(volts / divisor * 4096 / 2.5);
        }

        protected override ushort[] ReadRegisters(ushort start, int count)
        {
            var address = (_page << 16) + 2 * start;
            if (count < 1 || count > 125 || address + 2 * count > _memory.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(start));
            }
            var values = new ushort[count];
            for (var i = 0; i < count; i++)
            {
                values[i] = (ushort)Get16(_memory, address + 2 * i);
            }
            return values;
        }

        protected override void WriteRegisters(ushort start, ushort[] values)
        {
            if (start < 32054 || start + values.Length > 32768)
            {
                throw new ArgumentOutOfRangeException(nameof(start));
            }
            var wasLogging = Logging;
            for (var i = 0; i < values.Length; i++)
            {
                SetReg((ushort)(start + i), values[i]);
            }
            if (Logging && !wasLogging)
            {
                // Logging runs from this moment on, not from the next request.
                ScanSince(Now);
            }
            if (start == PageRegister && values.Length == 1)
            {
                _page = values[0] & 7;
            }
            if (start <= Control1 && start + values.Length > Control1)
            {
                RunControl1();
            }
            if (start <= Control2 && start + values.Length > Control2)
            {
                RunControl2();
            }
        }

        /// <summary>
        /// Control 1: 0x2000 copies the clock to 32142-47, 0x0010 sets the clock from them,
        /// 0x4000 takes an X reading. The device clears each bit when done; 0x8000 (logging) and
        /// the low nibble (logger type) stay as written.
        /// </summary>
        private void RunControl1()
        {
            var control = Reg(Control1);
            if ((control & 0x2000) != 0)
            {
                var now = Now;
                int[] clock = { now.Year - 2000, now.Month, now.Day, now.Hour, now.Minute, now.Second };
                for (var i = 0; i < 6; i++)
                {
                    SetReg((ushort)(Clock + i), clock[i]);
                }
            }
            if ((control & 0x0010) != 0)
            {
                SetClock(new DateTime(Reg(Clock) + 2000, Reg(Clock + 1), Reg(Clock + 2),
                    Reg(Clock + 3), Reg(Clock + 4), Reg(Clock + 5), DateTimeKind.Utc));
            }
            if ((control & 0x4000) != 0)
            {
                WriteArray(XReadingAddress, Now);
            }
            SetReg(Control1, control & ~0x6010);
        }

        /// <summary>
        /// Control 2: 0x0001 resets the memory pointers, 0x0010/0x0020/0x0040 put the coin, main or
        /// 12 V battery counts in 32062, 0x0002/0x0004/0x0008 (reboot, command line, defaults) are
        /// acknowledged. 0x0080 (12 V present) and 0x0200 (wrap) stay as written.
        /// </summary>
        private void RunControl2()
        {
            var control = Reg(Control2);
            if ((control & 0x0001) != 0)
            {
                SetReg(OutputPosition, 1);
                SetReg(UserPosition, 1);
            }
            if ((control & 0x0010) != 0)
            {
                SetReg(BatteryCounts, VoltageCounts(Wave(Now, 9, 3.05, 0.02), 1.44));
            }
            if ((control & 0x0020) != 0)
            {
                SetReg(BatteryCounts, VoltageCounts(Wave(Now, 7, 3.6, 0.05), 4.554));
            }
            if ((control & 0x0040) != 0)
            {
                SetReg(BatteryCounts, VoltageCounts(Wave(Now, 8, 12.4, 0.1), 9.065));
            }
            SetReg(Control2, control & ~0x007F);
        }

        protected override void Record(DateTime time)
        {
            var position = Reg(OutputPosition);
            if (position > MaxArrays[LoggerType])
            {
                if ((Reg(Control2) & 0x0200) == 0)
                {
                    return;
                }
                position = 1;
            }
            WriteArray((position - 1) * ArrayBytes[LoggerType], time);
            SetReg(OutputPosition, position + 1);
        }

        /// <summary>
        /// One array: year - 2000, day of year, seconds of the day, battery counts, logger
        /// temperature, then each channel's vibrating-wire reading (float) and thermistor in turn.
        /// </summary>
        private void WriteArray(int address, DateTime time)
        {
            var type = LoggerType;
            Put16(_memory, address, time.Year - 2000);
            Put16(_memory, address + 2, time.DayOfYear);
            Put32(_memory, address + 4, (uint)time.TimeOfDay.TotalSeconds);
            Put16(_memory, address + 8, (int)(Wave(time, 7, 3.6, 0.05) / (0.00061035156 * 4.554)));
            var temperature = Wave(time, 5, 21, 2);
            Put16(_memory, address + 10, ((int)temperature << 8) | ((int)((temperature % 1) * 4) << 6));
            var offset = address + 12;
            for (var i = 0; i < Math.Max(Gages[type], Thermistors[type]); i++)
            {
                if (i < Gages[type])
                {
                    PutFloat(_memory, offset, (float)Wave(time, i, 3000 + 250 * i, 40));
                    offset += 4;
                }
                if (i < Thermistors[type])
                {
                    var celsius = Wave(time, i + 3, 20 + 0.5 * i, 1.5);
                    Put16(_memory, offset, ((int)((celsius % 1) * 10) << 12) | ((int)celsius << 1));
                    offset += 2;
                }
            }
        }
    }
}
