// Stand-in for the real loggers: this program is NOT the LC2, LC4 or GeoNet supervisor firmware.
// It listens on loopback TCP ports and answers the frames that the agent's own proxies send
// (015 GK_LC_Lib.SimplifiedComm, 010 GarveVioLC4Proxy, 014 GeoNetSupervisorProxy), so that the
// agent can be run and tried without the devices.
//
// Start:  mono Loggers.exe lc2=127.0.0.1:9101 lc4=127.0.0.1:9102 geonet=127.0.0.1:9103
// Each argument is kind=host:port, optionally followed by ",key=value" settings:
//   lc2    channels=1|4|16 (LC2x1, LC2x4, LC2x16; default 1), id=<logger id> (default none)
//   lc4    serial=<number> (default 4001), type=<LC4LoggerType number 0-9> (default 0, VW4_TH4)
//   geonet serial=<number> (default 3000), nodes=<node count> (default 3; serials follow the supervisor's),
//          image=<directory> (writes a memory image there at the start: <serial>_ram.bin, <serial>_0.bin)
//          mems=<count> (the last count nodes are MEMS tilt strings of 4 drops; default 0)
// A kind may be given more than once to run several devices. The agent reaches each one through
// the connection string host:port (a GeoNet port must not contain "8910", which selects Gen3).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs.Loggers
{
    /// <summary>
    /// Starts one stand-in device per command-line argument and serves each TCP connection on its
    /// own thread until the process is stopped.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Loggers.exe lc2=127.0.0.1:9101[,channels=1|4|16][,id=X] " +
                                        "lc4=127.0.0.1:9102[,serial=N][,type=0-9] geonet=127.0.0.1:9103[,serial=N][,nodes=N]");
                return 1;
            }
            foreach (var arg in args)
            {
                var parts = arg.Split(',');
                var kindAndAddress = parts[0].Split(new[] { '=' }, 2);
                var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var i = 1; i < parts.Length; i++)
                {
                    var option = parts[i].Split(new[] { '=' }, 2);
                    options[option[0]] = option.Length > 1 ? option[1] : "";
                }
                if (kindAndAddress.Length != 2)
                {
                    Console.Error.WriteLine("bad argument '{0}'", arg);
                    return 1;
                }
                Device device;
                switch (kindAndAddress[0].ToLowerInvariant())
                {
                    case "lc2":
                        device = new Lc2Logger(int.Parse(Option(options, "channels", "1")), Option(options, "id", ""));
                        break;
                    case "lc4":
                        device = new Lc4Logger(uint.Parse(Option(options, "serial", "4001")), int.Parse(Option(options, "type", "0")));
                        break;
                    case "geonet":
                        device = new GeoNetSupervisor(uint.Parse(Option(options, "serial", "3000")), int.Parse(Option(options, "nodes", "3")), Option(options, "image", null), int.Parse(Option(options, "mems", "0")));
                        break;
                    default:
                        Console.Error.WriteLine("unknown kind '{0}' (lc2, lc4 or geonet)", kindAndAddress[0]);
                        return 1;
                }
                var hostPort = kindAndAddress[1].Split(':');
                var endPoint = new IPEndPoint(IPAddress.Parse(hostPort[0]), int.Parse(hostPort[1]));
                Listen(endPoint, device);
                Console.WriteLine("{0} on {1}", device.Describe(), endPoint);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static string Option(Dictionary<string, string> options, string name, string defaultValue)
        {
            return options.TryGetValue(name, out var value) ? value : defaultValue;
        }

        private static void Listen(IPEndPoint endPoint, Device device)
        {
            var listener = new TcpListener(endPoint);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        using (client)
                        {
                            try
                            {
                                device.Serve(client.GetStream());
                            }
                            catch (IOException)
                            {
                                // The agent closed the connection.
                            }
                            catch (ObjectDisposedException)
                            {
                            }
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// What every stand-in device has: a clock of its own that can be set, logging on or off, and
    /// readings taken on its scan interval by that clock. Readings are taken when a request comes
    /// in, for every scan time that has passed since the last one.
    /// </summary>
    public abstract class Device
    {
        /// <summary>
        /// Held while a request is answered, so that connections share one device state.
        /// </summary>
        protected readonly object Sync = new object();
        private readonly Random _noise = new Random();
        private TimeSpan _clockOffset;
        private DateTime _nextScan = DateTime.MinValue;

        /// <summary>
        /// The wall clock the device's clock runs from: UTC, or local time for the LC2.
        /// </summary>
        protected virtual DateTime SystemNow => DateTime.UtcNow;

        /// <summary>
        /// The device's own clock.
        /// </summary>
        public DateTime Now => SystemNow + _clockOffset;

        /// <summary>
        /// Sets the device's clock; the scan times start again from the new time.
        /// </summary>
        protected void SetClock(DateTime time)
        {
            _clockOffset = time - SystemNow;
            _nextScan = DateTime.MinValue;
        }

        protected abstract bool Logging { get; }

        protected abstract int ScanSeconds { get; }

        /// <summary>
        /// Stores one reading taken at the given device time.
        /// </summary>
        protected abstract void Record(DateTime time);

        public abstract string Describe();

        /// <summary>
        /// Answers one connection until it closes.
        /// </summary>
        public abstract void Serve(Stream stream);

        /// <summary>
        /// Takes the readings whose scan time has passed on the device clock. Scan times are
        /// whole multiples of the scan interval; after a long gap only the last 1000 are taken.
        /// </summary>
        protected virtual void CatchUp()
        {
            var scan = Math.Max(1, ScanSeconds);
            var now = Now;
            if (!Logging)
            {
                _nextScan = DateTime.MinValue;
                return;
            }
            if (_nextScan == DateTime.MinValue || _nextScan > now.AddSeconds(scan))
            {
                ScanSince(now);
            }
            var due = (long)((now - _nextScan).TotalSeconds / scan);
            if (due > 1000)
            {
                _nextScan = _nextScan.AddSeconds((due - 1000) * (double)scan);
            }
            while (_nextScan <= now && Logging)
            {
                Record(_nextScan);
                _nextScan = _nextScan.AddSeconds(scan);
            }
        }

        /// <summary>
        /// Makes the first scan the first whole multiple of the scan interval after the given time.
        /// </summary>
        protected void ScanSince(DateTime time)
        {
            var scan = Math.Max(1, ScanSeconds);
            var seconds = time.Ticks / TimeSpan.TicksPerSecond;
            _nextScan = new DateTime((seconds / scan + 1) * scan * TimeSpan.TicksPerSecond, time.Kind);
        }

        /// <summary>
        /// A value that drifts around <paramref name="middle"/> over a one-hour cycle, each channel
        /// in its own phase, with a little noise, so that readings differ one from the next.
        /// </summary>
        protected double Wave(DateTime time, int channel, double middle, double span)
        {
            var phase = time.TimeOfDay.TotalHours * 2 * Math.PI + channel;
            return middle + span * Math.Sin(phase) + span * 0.01 * (_noise.NextDouble() - 0.5);
        }
    }
}
