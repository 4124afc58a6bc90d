// Stand-in for the Jooni device library that 014 GeoNetGen3Proxy drives (a Gen3 logger on a
// CP210x serial port, address containing "8910"). It is not that library: it holds only the
// members GeoNetGen3Proxy calls, and it behaves like a small logger kept in memory, one per port
// name. The logger's serial number is 89100000 plus the digits of the port name ("COM7" gives
// 89100007), its firmware version is 1100, and from the first connection on (or from an erase) it
// records one observation (a node-info record, code 0xD0) at every read interval of its clock.

using System;
using System.Collections.Generic;
using System.Linq;
using Jooni.Api.Settings.SpecificSettings.Sync;
using Jooni.FileStructures;
using ProtocolHelper.Serial;

namespace Jooni.Protocol
{
    /// <summary>
    /// The connection to one logger.
    /// </summary>
    public class JooniProxy : IDisposable
    {
        private static readonly Dictionary<string, MemoryLogger> Loggers = new Dictionary<string, MemoryLogger>();
        private readonly IPortManager _port;

        public JooniProxy(IPortManager port, int tries)
        {
            _port = port;
            lock (Loggers)
            {
                if (!Loggers.TryGetValue(port.PortName, out var logger))
                    Loggers[port.PortName] = logger = new MemoryLogger(port.PortName);
                Logger = logger;
            }
        }

        internal MemoryLogger Logger { get; }

        /// <summary>
        /// The newest count observations, oldest first.
        /// </summary>
        public List<Observation> ReadAllObs(int count, bool unused)
        {
            return Logger.Observations(count);
        }

        public void Dispose()
        {
            _port.Dispose();
        }
    }

    internal class MemoryLogger
    {
        private const int Capacity = 10000;
        private readonly List<Observation> _observations = new List<Observation>();
        private TimeSpan _clockOffset = TimeSpan.Zero;
        private DateTime _nextObservation;

        public MemoryLogger(string portName)
        {
            SerialNumber = (89100000 + uint.Parse("0" + new string(portName.Where(char.IsDigit).ToArray()))).ToString();
            Settings[new ReadIntervalSetting().Name] = 10;
            _nextObservation = Now;
        }

        public string SerialNumber { get; }

        public string FirmwareVersion => "1100";

        public Dictionary<string, uint> Settings { get; } = new Dictionary<string, uint>();

        public DateTime Now
        {
            get { lock (this) return DateTime.UtcNow + _clockOffset; }
            set { lock (this) _clockOffset = value.ToUniversalTime() - DateTime.UtcNow; }
        }

        public List<Observation> Observations(int count)
        {
            lock (this)
            {
                Record();
                return _observations.Skip(Math.Max(0, _observations.Count - count)).ToList();
            }
        }

        public void Erase()
        {
            lock (this)
            {
                _observations.Clear();
                _nextObservation = Now;
            }
        }

        private void Record()
        {
            var interval = TimeSpan.FromMinutes(Math.Max(1u, Settings[new ReadIntervalSetting().Name]));
            for (var now = Now; _nextObservation <= now; _nextObservation += interval)
            {
                _observations.Add(new Observation(new ObservationHeader(0xD0, SerialNumber, _nextObservation), NodeInfoPayload()));
                if (_observations.Count > Capacity)
                    _observations.RemoveAt(0);
            }
        }

        /// <summary>
        /// Configuration, battery (mV), signal, temperature, frequency, thermistor, aux battery,
        /// version and array number, each big-endian.
        /// </summary>
        private byte[] NodeInfoPayload()
        {
            var words = new ushort[] { 0, 3600, 100, 20, 0, 0, 0, 0, ushort.Parse(FirmwareVersion), (ushort)_observations.Count };
            return words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray();
        }
    }
}

namespace Jooni.FileStructures
{
    /// <summary>
    /// One stored observation: its header first, then its raw bytes.
    /// </summary>
    public class Observation
    {
        private readonly byte[] _rawData;

        public Observation(ObservationHeader header, byte[] rawData)
        {
            FieldList = new List<object> { header };
            _rawData = rawData;
        }

        public List<object> FieldList { get; }

        public byte[] GetRawData()
        {
            return (byte[])_rawData.Clone();
        }
    }

    public class ObservationHeader
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly int _index;
        private readonly string _serialNumber;
        private readonly DateTime _time;

        public ObservationHeader(int index, string serialNumber, DateTime utcTime)
        {
            _index = index;
            _serialNumber = serialNumber;
            _time = utcTime;
        }

        /// <summary>
        /// The record type.
        /// </summary>
        public int GetIndex()
        {
            return _index;
        }

        public string GetSerialNumber()
        {
            return _serialNumber;
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC.
        /// </summary>
        public long GetUTCTime()
        {
            return (long)(_time - Epoch).TotalSeconds;
        }
    }
}

namespace Jooni.Api
{
    using Jooni.Protocol;

    public class TimeApi
    {
        private readonly JooniProxy _proxy;

        public TimeApi(JooniProxy proxy)
        {
            _proxy = proxy;
        }

        public DateTime GetDeviceTime()
        {
            return DateTime.SpecifyKind(_proxy.Logger.Now, DateTimeKind.Utc);
        }

        public void SetDeviceTime(DateTime time)
        {
            _proxy.Logger.Now = time;
        }
    }

    public class InfoApi
    {
        public InfoApi(JooniProxy proxy)
        {
        }
    }

    public class ModuleConnectionApi
    {
        public ModuleConnectionApi(JooniProxy proxy)
        {
        }
    }
}

namespace Jooni.Api.Data
{
    using Jooni.Protocol;

    public class LoggerInfo
    {
        public string SerialNumber { get; set; }
        public string LoggerFirmwareVersion { get; set; }
    }

    public class DataApi
    {
        private readonly JooniProxy _proxy;

        public DataApi(JooniProxy proxy)
        {
            _proxy = proxy;
        }

        public LoggerInfo GetLoggerInfo()
        {
            return new LoggerInfo { SerialNumber = _proxy.Logger.SerialNumber, LoggerFirmwareVersion = _proxy.Logger.FirmwareVersion };
        }

        public bool EraseAllData()
        {
            _proxy.Logger.Erase();
            return true;
        }
    }
}

namespace Jooni.Api.FileTransfer
{
    using Jooni.Protocol;

    public class FileTransferApi
    {
        public FileTransferApi(JooniProxy proxy)
        {
        }
    }
}

namespace Jooni.Api.Settings
{
    using Jooni.Protocol;

    /// <summary>
    /// A setting every logger has.
    /// </summary>
    public abstract class StandardSetting
    {
        public abstract string Name { get; }
    }

    public class SettingsApi
    {
        private readonly JooniProxy _proxy;

        public SettingsApi(JooniProxy proxy)
        {
            _proxy = proxy;
        }

        public T GetStandardSetting<T>(StandardSetting setting)
        {
            lock (_proxy.Logger)
                return (T)Convert.ChangeType(_proxy.Logger.Settings[setting.Name], typeof(T));
        }

        public void SetStandardSetting(StandardSetting setting, uint value)
        {
            lock (_proxy.Logger)
                _proxy.Logger.Settings[setting.Name] = value;
        }
    }
}

namespace Jooni.Api.Settings.SpecificSettings.Sync
{
    /// <summary>
    /// Minutes between observations.
    /// </summary>
    public class ReadIntervalSetting : StandardSetting
    {
        public override string Name => "ReadInterval";
    }
}
