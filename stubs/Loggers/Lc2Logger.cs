// Stand-in for a real LC2 logger (LC2x1, LC2x4 or LC2x16), not its firmware: it answers the LC2
// text protocol as the command classes of 015 GK_LC_Lib.SimplifiedComm parse it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Stubs.Loggers
{
    /// <summary>
    /// LC2 text protocol: each command ends with a carriage return; the reply is the lines the
    /// command class looks for, then an asterisk. A bare carriage return (the wake-up) is answered
    /// with an asterisk alone. Clock, dates and times are local time, as on the real logger.
    /// </summary>
    public class Lc2Logger : Device
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private class Reading
        {
            public DateTime Time;
            public double Battery;
            public double Temperature;
            public double[] Gages;
            public double[] Thermistors;
        }

        private class Gage
        {
            public int Type = 1;
            public bool Linear = true;
            public double A;
            public double B = 1;
            public double C;
            public int Thermistor = 1;
        }

        private readonly int _channels;
        private string _id;
        private int _scanSeconds = 60;
        private bool _logging;
        private DateTime? _startAt;
        private DateTime? _stopAt;
        private bool _logIntervalsEnabled;
        private bool _monitorMode;
        private bool _wrap;
        private bool _julian = true;
        private bool _hhmmss = true;
        private bool _linear = true;
        private uint _maxReadings;
        private uint _trapCount;
        private readonly Gage[] _gages;
        private readonly Dictionary<int, int[]> _intervals = new Dictionary<int, int[]>();
        private readonly Dictionary<uint, Reading> _memory = new Dictionary<uint, Reading>();
        private uint _outputPosition = 1;
        private uint _userPosition = 1;
        private bool _confirmMemoryReset;

        public Lc2Logger(int channels, string id)
        {
            if (channels != 1 && channels != 4 && channels != 16)
            {
                throw new ArgumentException("LC2 channels must be 1, 4 or 16");
            }
            _channels = channels;
            _id = id ?? "";
            _maxReadings = channels == 1 ? 16000u : channels == 4 ? 10666u : 3555u;
            _gages = Enumerable.Range(0, channels).Select(i => new Gage()).ToArray();
        }

        protected override DateTime SystemNow => DateTime.Now;

        protected override bool Logging => _logging;

        protected override int ScanSeconds => _scanSeconds;

        public override string Describe()
        {
            return string.Format("LC2x{0} logger (id '{1}')", _channels, _id);
        }

        public override void Serve(Stream stream)
        {
            var line = new StringBuilder();
            var buffer = new byte[1024];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (var i = 0; i < count; i++)
                {
                    var c = (char)buffer[i];
                    if (c == '\r')
                    {
                        string reply;
                        lock (Sync)
                        {
                            CatchUp();
                            reply = Answer(line.ToString().TrimStart());
                            // Scans start from the moment logging is switched on.
                            CatchUp();
                        }
                        line.Clear();
                        var bytes = Encoding.ASCII.GetBytes(reply);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    else if (c != '\n')
                    {
                        line.Append(c);
                    }
                }
            }
        }

        /// <summary>
        /// The reply to one command line: its lines, each on a new line, then the asterisk.
        /// </summary>
        private static string Reply(params string[] lines)
        {
            return lines.Aggregate("", (text, l) => text + "\r\n" + l) + "\r\n*";
        }

        private string Answer(string command)
        {
            // Only the ID keeps a trailing blank: "ID " clears it.
            var cmd = command.TrimEnd().ToUpperInvariant();
            if (_confirmMemoryReset && cmd.Length > 0)
            {
                _confirmMemoryReset = false;
                if (cmd == "Y")
                {
                    _memory.Clear();
                    _outputPosition = 1;
                    _userPosition = 1;
                    return Reply("Memory cleared");
                }
            }
            if (cmd.Length == 0)
            {
                return "\r\n*";
            }
            if (cmd.StartsWith("ID"))
            {
                if (command.Length > 2)
                {
                    _id = command.Substring(2).Trim();
                }
                return Reply("Datalogger ID:" + _id);
            }
            if (cmd == "S")
            {
                return Reply(Status());
            }
            if (cmd == "SV")
            {
                return Reply("Software version: " + (_channels == 1 ? "5.9.0" : "3.8.0"));
            }
            if (cmd.StartsWith("SC"))
            {
                if (cmd.Length > 2)
                {
                    _scanSeconds = Math.Max(1, int.Parse(cmd.Substring(2), Inv));
                }
                return Reply(string.Format("Scan interval: {0} seconds", _scanSeconds));
            }
            if (cmd.StartsWith("ST"))
            {
                if (cmd.Length == 2)
                {
                    _logging = true;
                    _startAt = null;
                    return Reply("Logging started");
                }
                _startAt = NextTimeOfDay(cmd.Substring(2));
                return Reply("Logging will start at: " + _startAt.Value.ToString("HH:mm:ss", Inv));
            }
            if (cmd.StartsWith("SP"))
            {
                if (cmd.Length == 2)
                {
                    _logging = false;
                    _stopAt = null;
                    return Reply("Logging stopped");
                }
                _stopAt = NextTimeOfDay(cmd.Substring(2));
                return Reply("Logging will stop at: " + _stopAt.Value.ToString("HH:mm:ss", Inv));
            }
            if (cmd.StartsWith("P") && cmd.Skip(1).All(char.IsDigit))
            {
                if (cmd.Length > 1)
                {
                    var wanted = uint.Parse(cmd.Substring(1), Inv);
                    _userPosition = _memory.ContainsKey(wanted) ? wanted : 0;
                }
                return Reply(string.Format("MS:{0} OP:{1} UP:{2}", _maxReadings, _outputPosition, _userPosition));
            }
            if (cmd.StartsWith("D") && cmd.Length > 1 && cmd.Skip(1).All(char.IsDigit))
            {
                var lines = new List<string>();
                for (var n = uint.Parse(cmd.Substring(1), Inv); n > 0 && _memory.ContainsKey(_userPosition); n--)
                {
                    lines.Add(ArrayLine(_memory[_userPosition]));
                    _userPosition = _userPosition >= _maxReadings ? 1 : _userPosition + 1;
                }
                return Reply(lines.ToArray());
            }
            if (cmd.StartsWith("DF"))
            {
                if (cmd.Length > 2)
                {
                    _julian = cmd.Substring(2) == "0";
                }
                return Reply(_julian ? "Date format is julian (yyyy,ddd)." : "Date format is yyyy,mm,dd.");
            }
            if (cmd.StartsWith("TF"))
            {
                if (cmd.Length > 2)
                {
                    _hhmmss = cmd.Substring(2) == "0";
                }
                return Reply(_hhmmss ? "Time format is hhmm,ss." : "Time format is hh,mm,ss.");
            }
            if (cmd.StartsWith("TR"))
            {
                if (cmd == "TR0")
                {
                    _trapCount = 0;
                }
                return Reply("Trap count: " + _trapCount);
            }
            if (cmd.StartsWith("RT"))
            {
                if (_channels == 1 && cmd.Length > 2)
                {
                    _maxReadings = cmd.Substring(2) == "16" ? 16000u : 8000u;
                }
                return Reply(string.Format(" {0} readings maximum", _maxReadings));
            }
            if (cmd == "RESET")
            {
                return Reply("RESET COMPLETE");
            }
            if (cmd == "R")
            {
                _confirmMemoryReset = true;
                return "\r\nAre you sure(Y/N)?";
            }
            if (cmd == "C" || cmd.StartsWith("CS"))
            {
                if (cmd.Length > 2)
                {
                    SetClock(DateTime.ParseExact(cmd.Substring(2), "MM/dd/yy/HH:mm:ss", Inv));
                }
                return Reply(string.Format(Inv, "Date: {0:MM/dd/yy}  Time: {0:HH:mm:ss}", Now));
            }
            if (cmd == "X")
            {
                var reading = TakeReading(Now);
                if (_channels == 1 && _gages[0].Type == 95)
                {
                    // Gage type 95 with factor 1 reads the lithium cell in volts.
                    reading.Gages[0] = Math.Round(Wave(reading.Time, 9, 3.05, 0.02), 3);
                }
                return Reply(ArrayLine(reading));
            }
            if (cmd.StartsWith("WF"))
            {
                if (cmd.Length > 2)
                {
                    _wrap = cmd.Substring(2) == "1";
                }
                return Reply(_wrap ? "Logging will not stop when memory is full" : "Logging will stop when memory is full");
            }
            if (cmd == "LC" || cmd == "PC")
            {
                _linear = cmd == "LC";
                return Reply(_linear ? "Linear conversion selected" : "Polynomial conversion selected");
            }
            if (cmd == "LE" || cmd == "LD")
            {
                _logIntervalsEnabled = cmd == "LE";
                return Reply(_logIntervalsEnabled ? "Log intervals enabled" : "Log intervals disabled");
            }
            if (cmd == "L")
            {
                var lines = new List<string> { "Log Intervals List" };
                lines.AddRange(_intervals.OrderBy(i => i.Key).Select(i => IntervalLine(i.Key, i.Value)));
                return Reply(lines.ToArray());
            }
            if (cmd.StartsWith("L") && cmd.Contains("/"))
            {
                var p = cmd.Substring(1).Split('/').Select(s => int.Parse(s, Inv)).ToArray();
                _intervals[p[0]] = new[] { p[1], p[2] };
                return Reply(IntervalLine(p[0], _intervals[p[0]]));
            }
            if (cmd == "ME" || cmd == "MD")
            {
                _monitorMode = cmd == "ME";
                return Reply(_monitorMode ? "Monitor mode enabled" : "Monitor mode disabled");
            }
            if (cmd == "MXS")
            {
                var lines = new List<string> { _channels + "-Channel Multiplexer Setup" };
                for (var i = 0; i < _channels; i++)
                {
                    lines.Add(string.Format("CH {0}: {1}", i + 1, _gages[i].Type == 0 ? "DISABLED" : "ENABLED"));
                    lines.Add(GageLine(_gages[i]));
                }
                return Reply(lines.ToArray());
            }
            if (cmd.StartsWith("G"))
            {
                return Reply(SetGage(cmd.Substring(1)));
            }
            if (cmd.StartsWith("T"))
            {
                return Reply(SetThermistor(cmd.Substring(1)));
            }
            if (cmd == "V3" || cmd == "V12" || cmd == "VL")
            {
                // The voltages come from Wave and the clock, not from a measured supply, unlike a
                // real logger.
                var volts = cmd == "V3" ? Wave(Now, 7, 3.6, 0.05) : cmd == "V12" ? Wave(Now, 8, 12.4, 0.1) : Wave(Now, 9, 3.05, 0.02);
                return Reply(string.Format(Inv, "Voltage = {0:F2} V", volts));
            }
            if (cmd == "BR9" || cmd == "BR115")
            {
                return Reply();
            }
            return Reply("Invalid command");
        }

        private string[] Status()
        {
            var lines = new List<string>
            {
                _channels == 1 ? GageLine(_gages[0]) : _channels + " Channel Multiplexer Selected",
                string.Format("Scan interval: {0} seconds", _scanSeconds),
                _logIntervalsEnabled ? "Log intervals enabled" : "Log intervals disabled",
                _logging ? "Logging started" : "Logging stopped",
            };
            if (_startAt != null)
            {
                lines.Add("Logging will start at: " + _startAt.Value.ToString("HH:mm:ss", Inv));
            }
            if (_stopAt != null)
            {
                lines.Add("Logging will stop at: " + _stopAt.Value.ToString("HH:mm:ss", Inv));
            }
            lines.Add(_monitorMode ? "Monitor mode enabled" : "Monitor mode disabled");
            return lines.ToArray();
        }

        /// <summary>
        /// G alone shows channel 1's gage; G type/A/B/C sets it (linear or polynomial as LC/PC
        /// chose); G channel/L|P/type/A/B/C sets a multiplexer channel.
        /// </summary>
        private string[] SetGage(string arguments)
        {
            if (arguments.Length == 0)
            {
                return new[] { GageLine(_gages[0]) };
            }
            var p = arguments.Split('/');
            if (p.Length == 6)
            {
                var channel = int.Parse(p[0], Inv);
                var gage = _gages[Math.Max(1, Math.Min(channel, _channels)) - 1];
                gage.Linear = p[1] == "L";
                SetCoefficients(gage, p.Skip(2).ToArray());
                return gage.Type == 0
                    ? new[] { string.Format("CH {0}: DISABLED", channel) }
                    : new[] { string.Format("CH {0}: ENABLED", channel), GageLine(gage) };
            }
            _gages[0].Linear = _linear;
            SetCoefficients(_gages[0], p);
            return new[] { GageLine(_gages[0]) };
        }

        private static void SetCoefficients(Gage gage, string[] p)
        {
            gage.Type = int.Parse(p[0], Inv);
            gage.A = double.Parse(p[1], Inv);
            gage.B = double.Parse(p[2], Inv);
            gage.C = double.Parse(p[3], Inv);
        }

        /// <summary>
        /// T alone or T type for the single channel; T channel/type for a multiplexer channel.
        /// </summary>
        private string[] SetThermistor(string arguments)
        {
            var p = arguments.Split('/');
            if (p.Length == 2)
            {
                var channel = int.Parse(p[0], Inv);
                _gages[Math.Max(1, Math.Min(channel, _channels)) - 1].Thermistor = int.Parse(p[1], Inv);
                return new[] { string.Format("CH {0} thermistor type {1}", channel, p[1]) };
            }
            if (arguments.Length > 0)
            {
                _gages[0].Thermistor = int.Parse(arguments, Inv);
            }
            var names = new[] { "No", "3K", "10K", "5K", "2.2K" };
            var type = _gages[0].Thermistor;
            return new[] { (type >= 0 && type < names.Length ? names[type] : "Type " + type) + " thermistor selected" };
        }

        private static string GageLine(Gage g)
        {
            return g.Linear
                ? string.Format(Inv, "GT:{0} ZR:{1:F6} GF:{2:F6} GO:{3:F6}", g.Type, g.A, g.B, g.C)
                : string.Format(Inv, "GT:{0} PA:{1:F6} PB:{2:F6} PC:{3:F6}", g.Type, g.A, g.B, g.C);
        }

        private static string IntervalLine(int number, int[] interval)
        {
            return string.Format("Interval #{0} Length: {1} Iterations: {2}", number, interval[0], interval[1]);
        }

        private DateTime NextTimeOfDay(string hhmm)
        {
            var parts = hhmm.Split(':');
            var now = Now;
            var at = now.Date.AddHours(int.Parse(parts[0], Inv)).AddMinutes(int.Parse(parts[1], Inv));
            return at <= now ? at.AddDays(1) : at;
        }

        protected override void Record(DateTime time)
        {
            if (_outputPosition > _maxReadings)
            {
                if (!_wrap)
                {
                    _logging = false;
                    return;
                }
                _outputPosition = 1;
            }
            _memory[_outputPosition++] = TakeReading(time);
        }

        /// <summary>
        /// Besides the readings, starts and stops logging at the times ST and SP set.
        /// </summary>
        protected override void CatchUp()
        {
            if (_startAt != null && Now >= _startAt)
            {
                _logging = true;
                _startAt = null;
            }
            base.CatchUp();
            if (_stopAt != null && Now >= _stopAt)
            {
                _logging = false;
                _stopAt = null;
            }
        }

        private Reading TakeReading(DateTime time)
        {
            return new Reading
            {
                Time = time,
                Battery = Wave(time, 7, 3.6, 0.05),
                Temperature = Wave(time, 5, 21, 2),
                Gages = Enumerable.Range(0, _channels).Select(i => _gages[i].Type == 0 ? -999999 : Wave(time, i, 3000 + 250 * i, 40)).ToArray(),
                Thermistors = Enumerable.Range(0, _channels).Select(i => Wave(time, i + 3, 20 + i * 0.5, 1.5)).ToArray(),
            };
        }

        /// <summary>
        /// One array as the logger prints it: [id,] date, time, battery, temperature, the gage
        /// readings, then the thermistors.
        /// </summary>
        private string ArrayLine(Reading r)
        {
            var fields = new List<string>();
            if (_id.Length > 0)
            {
                fields.Add(_id);
            }
            fields.Add(r.Time.ToString(_julian ? "yyyy" : "yyyy,MM,dd", Inv));
            if (_julian)
            {
                fields.Add(r.Time.DayOfYear.ToString(Inv));
            }
            fields.Add(r.Time.ToString(_hhmmss ? "HHmm,ss" : "HH,mm,ss", Inv));
            fields.Add(r.Battery.ToString("F2", Inv));
            fields.Add(r.Temperature.ToString("F1", Inv));
            fields.AddRange(r.Gages.Select(g => g.ToString("0.0##", Inv)));
            fields.AddRange(r.Thermistors.Select(t => t.ToString("F1", Inv)));
            return string.Join(",", fields);
        }
    }
}
