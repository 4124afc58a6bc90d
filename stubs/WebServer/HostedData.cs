// Stand-in for the hosted-data JSON-RPC 2.0 server (NOT the real service): it answers the calls of
// 014 CaltetixHostedDataNetworkProxy, built from the 012 ApiClasses (getLogger, findLoggers,
// getAllPartialAddresses, getPartialPackets, configureLogger, uploadPartialPackets), from a small
// in-memory model: one API token, a mesh gateway (older firmware) with three nodes, and a standalone
// wired logger. Each logger's partial packets are computed from its serial number, firmware, its
// read-interval history and the time asked for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.WebServer
{
    /// <summary>
    /// One logger of the in-memory network.
    /// </summary>
    internal sealed class HostedLogger
    {
        public uint Serial;
        public uint? Gateway;
        public ushort Firmware;
        public JObject Configuration;
        public DateTime LastUpdate;

        /// <summary>
        /// The read interval in minutes from each start time on; the first entry starts at the origin.
        /// </summary>
        public readonly List<KeyValuePair<DateTime, int>> Schedule = new List<KeyValuePair<DateTime, int>>();

        /// <summary>
        /// Packets received through uploadPartialPackets, by code and sample time.
        /// </summary>
        public readonly Dictionary<ushort, SortedDictionary<DateTime, byte[]>> Uploaded = new Dictionary<ushort, SortedDictionary<DateTime, byte[]>>();

        public bool IsGateway => Gateway == null && Channels == 0;
        public int Channels => Catalog.ChannelCount(Serial);

        /// <summary>
        /// Code 0xD0 holds the node status; each further code (0xD1, ...) holds three channels.
        /// </summary>
        public IEnumerable<ushort> Codes => Enumerable.Range(0, 1 + (Channels + 2) / 3).Select(i => (ushort)(0xD0 + i));

        public string Address(ushort code) => $"/{Serial}/{code:X4}/";
    }

    /// <summary>
    /// Handles one JSON-RPC request body and returns the reply body.
    /// </summary>
    internal sealed class HostedData
    {
        /// <summary>
        /// Firmware of every stand-in logger; from 1000 on, the agent reads battery and logger
        /// temperature as hundredths and the channel floats as little-endian.
        /// </summary>
        public const ushort FirmwareVersion = 1010;

        /// <summary>
        /// Firmware of the mesh gateway; below 1000 the agent maps the whole geonet block (deploy
        /// period, radio times, mode, UTC offset) and reads battery and temperature as A/D counts.
        /// </summary>
        public const ushort MeshGatewayFirmware = 910;

        private const int PageSizeDefault = 100;
        private const uint GatewaySerial = 100010;
        private const uint StandaloneSerial = 400014;

        private readonly object _lock = new object();
        private readonly string _token;
        private readonly Dictionary<uint, HostedLogger> _loggers = new Dictionary<uint, HostedLogger>();

        private sealed class RpcException : Exception
        {
            public readonly int Code;
            public RpcException(int code, string message) : base(message) { Code = code; }
        }

        public HostedData(string token, DateTime now)
        {
            _token = token;
            // Readings exist from two days before the start, on the hour.
            var origin = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc).AddDays(-2);
            foreach (uint serial in new uint[] { GatewaySerial, 100011, 100014, 100017, StandaloneSerial })
            {
                var logger = new HostedLogger
                {
                    Serial = serial,
                    Gateway = serial == GatewaySerial || serial == StandaloneSerial ? (uint?)null : GatewaySerial,
                    Firmware = serial == GatewaySerial ? MeshGatewayFirmware : FirmwareVersion,
                    LastUpdate = origin,
                    Configuration = new JObject
                    {
                        ["logging"] = new JObject { ["powerMode"] = "normal", ["powerModeDescription"] = "Normal", ["readInterval"] = 10 }
                    }
                };
                if (logger.IsGateway)
                {
                    logger.Configuration["geonet"] = new JObject
                    {
                        ["deploymentMode"] = 0,
                        ["deploymentPeriod"] = 60,
                        ["radioOffTime"] = 17950,
                        ["radioOnTime"] = 500,
                        ["remoteRegisters"] = "",
                        ["utcOffset"] = 0
                    };
                }
                logger.Schedule.Add(new KeyValuePair<DateTime, int>(origin, 10));
                _loggers.Add(serial, logger);
            }
        }

        public string Handle(string body)
        {
            JObject request;
            try
            {
                request = JObject.Parse(body);
            }
            catch (JsonException ex)
            {
                return Error(null, -32700, "parse error: " + ex.Message);
            }

            JToken id = request["id"];
            try
            {
                var parameters = request["params"] as JObject;
                if (parameters == null)
                    throw new RpcException(-32602, "params missing");
                if ((string)parameters["apiToken"] != _token)
                    throw new RpcException(-32002, "api token not recognized");

                DateTime now = DateTime.UtcNow;
                JToken result;
                lock (_lock)
                {
                    switch ((string)request["method"])
                    {
                        case "getLogger":
                            result = LoggerJson(Find((string)parameters["serialId"]), now);
                            break;
                        case "findLoggers":
                            result = FindLoggers(parameters);
                            break;
                        case "getAllPartialAddresses":
                            HostedLogger logger = Find((string)parameters["serialId"]);
                            result = new JObject { ["addresses"] = new JArray(logger.Codes.Select(logger.Address)) };
                            break;
                        case "getPartialPackets":
                            result = GetPartialPackets(parameters, now);
                            break;
                        case "configureLogger":
                            result = ConfigureLogger(parameters, now);
                            break;
                        case "uploadPartialPackets":
                            result = new JObject { ["processed"] = Upload(parameters["partialPackets"] as JArray) };
                            break;
                        default:
                            throw new RpcException(-32601, $"method {(string)request["method"]} not found");
                    }
                }
                return new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }.ToString(Formatting.None);
            }
            catch (RpcException ex)
            {
                return Error(id, ex.Code, ex.Message);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is InvalidCastException)
            {
                return Error(id, -32602, "invalid params: " + ex.Message);
            }
        }

        private static string Error(JToken id, int code, string message)
        {
            // The agent finds the end of a reply by counting braces, so none may stand in the text.
            message = message.Replace('{', '(').Replace('}', ')');
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JObject { ["code"] = code, ["message"] = message }
            }.ToString(Formatting.None);
        }

        private HostedLogger Find(string serialId)
        {
            uint serial;
            HostedLogger logger;
            if (!uint.TryParse(serialId, NumberStyles.None, CultureInfo.InvariantCulture, out serial) || !_loggers.TryGetValue(serial, out logger))
                throw new RpcException(-32003, $"unknown serialId {serialId}");
            return logger;
        }

        private static string Iso(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        private static string NodeType(HostedLogger logger) => logger.IsGateway ? "gateway" : logger.Gateway == null ? "standalone" : "node";
        private static string DataType(HostedLogger logger) => logger.Channels == 0 ? "none" : "avw";

        private JObject Properties(HostedLogger logger, DateTime now)
        {
            DateTime last = SampleTimes(logger, now).LastOrDefault();
            var properties = new JObject
            {
                ["channels"] = logger.Channels,
                ["dataType"] = DataType(logger),
                ["dataTypeDescription"] = logger.Channels == 0 ? "None" : "Vibrating wire",
                ["firmware"] = new JObject
                {
                    ["latest"] = (FirmwareVersion + 2).ToString(CultureInfo.InvariantCulture),
                    ["lts"] = FirmwareVersion.ToString(CultureInfo.InvariantCulture),
                    ["version"] = logger.Firmware.ToString(CultureInfo.InvariantCulture)
                },
                ["lastComm"] = Iso(last),
                ["lastObservation"] = Iso(last),
                ["lastUpdate"] = Iso(logger.LastUpdate),
                ["model"] = Catalog.Model(logger.Serial),
                ["nodeType"] = NodeType(logger),
                ["nodeTypeDescription"] = logger.IsGateway ? "Gateway" : logger.Gateway == null ? "Standalone" : "Node"
            };
            if (logger.Gateway != null)
                properties["gateway"] = logger.Gateway.Value.ToString(CultureInfo.InvariantCulture);
            return properties;
        }

        /// <summary>
        /// The 012 Logger shape. It holds no top-level model or poll times, whose setters throw.
        /// </summary>
        private JObject LoggerJson(HostedLogger logger, DateTime now)
        {
            var network = new JArray(_loggers.Values.Where(o => o.Gateway == logger.Serial)
                .Select(o => new JObject { ["serialId"] = o.Serial.ToString(CultureInfo.InvariantCulture), ["properties"] = Properties(o, now) }));
            return new JObject
            {
                ["serialId"] = logger.Serial.ToString(CultureInfo.InvariantCulture),
                ["properties"] = Properties(logger, now),
                ["configuration"] = logger.Configuration.DeepClone(),
                ["network"] = network
            };
        }

        private JObject FindLoggers(JObject parameters)
        {
            var properties = parameters["properties"] as JObject;
            var filters = parameters["filters"] as JObject;
            string gateway = (string)properties?["gateway"];
            List<string> nodeTypes = (properties?["nodeTypes"] as JArray)?.Select(o => (string)o).ToList();
            List<string> dataTypes = (filters?["dataTypes"] as JArray)?.Select(o => (string)o).ToList();
            int page = (int?)parameters["page"] ?? 1;
            int pageSize = (int?)parameters["pageSize"] ?? PageSizeDefault;
            if (page < 1 || pageSize < 1)
                throw new RpcException(-32602, "page and pageSize must be positive");

            List<string> ids = _loggers.Values
                .Where(o => gateway == null || o.Gateway?.ToString(CultureInfo.InvariantCulture) == gateway)
                .Where(o => nodeTypes == null || nodeTypes.Contains(NodeType(o)))
                .Where(o => dataTypes == null || dataTypes.Contains(DataType(o)))
                .OrderBy(o => o.Serial)
                .Select(o => o.Serial.ToString(CultureInfo.InvariantCulture))
                .ToList();
            return new JObject
            {
                ["deviceIds"] = new JArray(ids.Skip((page - 1) * pageSize).Take(pageSize)),
                ["page"] = page,
                ["pageSize"] = pageSize,
                ["totalPages"] = (ids.Count + pageSize - 1) / pageSize
            };
        }

        /// <summary>
        /// Applies the logging and geonet blocks sent. A new read interval of a gateway applies to
        /// its whole network from now on.
        /// </summary>
        private JObject ConfigureLogger(JObject parameters, DateTime now)
        {
            HostedLogger logger = Find((string)parameters["serialId"]);
            var logging = parameters["logging"] as JObject;
            long? interval = (long?)logging?["readInterval"];
            if (interval != null && (interval < 1 || interval > 24 * 60))
                throw new RpcException(-32602, "readInterval must be 1 to 1440 minutes");

            foreach (string block in new[] { "logging", "geonet" })
            {
                var sent = parameters[block] as JObject;
                if (sent == null)
                    continue;
                if (!(logger.Configuration[block] is JObject current))
                    logger.Configuration[block] = current = new JObject();
                current.Merge(sent);
            }
            logger.LastUpdate = now;

            if (interval != null)
            {
                foreach (HostedLogger member in _loggers.Values.Where(o => o == logger || (logger.IsGateway && o.Gateway == logger.Serial)))
                {
                    member.Configuration["logging"]["readInterval"] = interval.Value;
                    if (member.Schedule.Last().Value == interval.Value)
                        continue;
                    var from = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
                    if (member.Schedule.Last().Key == from)
                        member.Schedule.RemoveAt(member.Schedule.Count - 1);
                    member.Schedule.Add(new KeyValuePair<DateTime, int>(from, (int)interval.Value));
                }
            }
            return LoggerJson(logger, now);
        }

        /// <summary>
        /// The sample times of a logger up to the given time, oldest first.
        /// </summary>
        private static IEnumerable<DateTime> SampleTimes(HostedLogger logger, DateTime until)
        {
            for (int i = 0; i < logger.Schedule.Count; i++)
            {
                DateTime next = i + 1 < logger.Schedule.Count ? logger.Schedule[i + 1].Key : DateTime.MaxValue;
                for (DateTime t = logger.Schedule[i].Key; t < next && t <= until; t = t.AddMinutes(logger.Schedule[i].Value))
                    yield return t;
            }
        }

        private static DateTime? ParseDate(JToken token)
        {
            var text = (string)token;
            if (string.IsNullOrEmpty(text))
                return null;
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>
        /// Packets of one address with startDate &lt; time &lt;= endDate, oldest first, one page of
        /// them; page -1 is the last page, so pageSize 1 and page -1 give the newest packet.
        /// </summary>
        private JObject GetPartialPackets(JObject parameters, DateTime now)
        {
            string address = (string)parameters["address"];
            string[] parts = (address ?? "").Split('/');
            if (parts.Length != 4 || parts[0] != "" || parts[3] != "")
                throw new RpcException(-32003, $"unknown address {address}");
            HostedLogger logger = Find(parts[1]);
            ushort code;
            if (!ushort.TryParse(parts[2], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code) || !logger.Codes.Contains(code))
                throw new RpcException(-32003, $"unknown address {address}");

            DateTime? start = ParseDate(parameters["startDate"]);
            DateTime end = ParseDate(parameters["endDate"]) ?? now;
            int page = (int?)parameters["page"] ?? 1;
            int pageSize = (int?)parameters["pageSize"] ?? PageSizeDefault;
            if (pageSize < 1 || page == 0 || page < -1)
                throw new RpcException(-32602, "page must be -1 or positive and pageSize positive");

            var packets = new SortedDictionary<DateTime, byte[]>();
            int arrayNumber = 0;
            foreach (DateTime t in SampleTimes(logger, now))
            {
                arrayNumber++;
                if ((start == null || t > start) && t <= end)
                    packets[t] = Packet(logger, code, arrayNumber, t);
            }
            SortedDictionary<DateTime, byte[]> uploaded;
            if (logger.Uploaded.TryGetValue(code, out uploaded))
            {
                foreach (var packet in uploaded.Where(o => (start == null || o.Key > start) && o.Key <= end))
                    packets[packet.Key] = packet.Value;
            }

            int totalPages = (packets.Count + pageSize - 1) / pageSize;
            if (page == -1)
                page = Math.Max(totalPages, 1);
            return new JObject
            {
                ["page"] = page,
                ["pageSize"] = pageSize,
                ["format"] = (int?)parameters["format"] ?? 2,
                ["totalPages"] = totalPages,
                ["address"] = address,
                ["partialPackets"] = new JArray(packets.Skip((page - 1) * pageSize).Take(pageSize)
                    .Select(o => new JObject { ["timestamp"] = Iso(o.Key), ["value"] = Convert.ToBase64String(o.Value) }))
            };
        }

        /// <summary>
        /// Stores 32-byte PartialRawData records (code, serial number, time, 20 data bytes) of known
        /// loggers and addresses; getPartialPackets then serves them. Returns how many were stored.
        /// </summary>
        private int Upload(JArray packets)
        {
            int processed = 0;
            foreach (JToken item in packets ?? new JArray())
            {
                byte[] b;
                try
                {
                    b = Convert.FromBase64String((string)item ?? "");
                }
                catch (FormatException)
                {
                    continue;
                }
                if (b.Length != 32)
                    continue;
                var code = (ushort)(b[0] << 8 | b[1]);
                // Serial number: low word first, each word high byte first.
                uint serial = (uint)(b[4] << 24 | b[5] << 16 | b[2] << 8 | b[3]);
                // Time: minute, second, day, hour, year - 2000, month.
                DateTime time;
                HostedLogger logger;
                try
                {
                    time = new DateTime(2000 + b[10], b[11], b[8], b[9], b[6], b[7], DateTimeKind.Utc);
                }
                catch (ArgumentOutOfRangeException)
                {
                    continue;
                }
                if (!_loggers.TryGetValue(serial, out logger) || !logger.Codes.Contains(code))
                    continue;
                if (!logger.Uploaded.ContainsKey(code))
                    logger.Uploaded[code] = new SortedDictionary<DateTime, byte[]>();
                logger.Uploaded[code][time] = b.Skip(12).ToArray();
                processed++;
            }
            return processed;
        }

        /// <summary>
        /// The 20 data bytes of one packet. Code 0xD0: configuration, battery (1/100 V), signal (%),
        /// logger temperature (1/100 degC), channel 1 frequency (Hz, float), channel 1 thermistor
        /// (counts), aux battery, firmware version, array number; below firmware 1000, battery (half
        /// the volts) and logger temperature are A/D counts. Codes 0xD1 on: three channel
        /// frequencies (floats, -999999 where the logger has no such channel), then three thermistor
        /// counts. Words are high byte first.
        /// </summary>
        private static byte[] Packet(HostedLogger logger, ushort code, int arrayNumber, DateTime t)
        {
            var p = new byte[20];
            // Warmest at 15:00 UTC.
            double dayPhase = 2 * Math.PI * (t.TimeOfDay.TotalHours - 15) / 24;
            if (code == 0xD0)
            {
                // Bit 0: network supervisor; bits 12-15: firmware node type (0 single, 3 multi-channel, 5 supervisor).
                PutWord(p, 0, logger.IsGateway ? 0x5001 : logger.Channels == 1 ? 0x0000 : 0x3000);
                double volts = Math.Max(3.0, 3.7 - (int)((t - Catalog.ShipDate(logger.Serial)).TotalDays / 50) / 100.0);
                double celsius = 18 + 6 * Math.Cos(dayPhase);
                bool counts = logger.Firmware < 1000;
                PutWord(p, 2, (int)Math.Round(counts ? volts / 2 / 2.5 * 16384 : volts * 100));
                PutWord(p, 4, (int)(60 + logger.Serial % 30 + 5 * Math.Sin(dayPhase)));
                PutWord(p, 6, (short)Math.Round(counts ? NodeTemperatureMillivolts(celsius) / 2500 * 16384 : celsius * 100));
                PutFloat(p, 8, logger.Channels > 0 ? Frequency(logger, 0, t, dayPhase) : 0f);
                PutWord(p, 12, logger.Channels > 0 ? ThermistorCounts(0, dayPhase) : 0);
                PutWord(p, 14, 0);
                PutWord(p, 16, logger.Firmware);
                PutWord(p, 18, arrayNumber & 0xFFFF);
            }
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    int channel = (code - 0xD1) * 3 + i;
                    bool present = channel < logger.Channels;
                    PutFloat(p, 4 * i, present ? Frequency(logger, channel, t, dayPhase) : -999999f);
                    PutWord(p, 12 + 2 * i, present ? ThermistorCounts(channel, dayPhase) : 0);
                }
            }
            return p;
        }

        /// <summary>
        /// The millivolts of the node temperature sensor of older firmware (2.5 V reference, A/D
        /// counts of 16384): mV = A (T - 30)^2 + B (T - 30) + C.
        /// </summary>
        private static double NodeTemperatureMillivolts(double celsius)
        {
            double t = celsius - 30;
            return -0.00262 * t * t - 8.194 * t + 1324;
        }

        private static double SensorTemperature(int channel, double dayPhase) => 12 + 0.5 * channel + 2 * Math.Cos(dayPhase - 1);

        /// <summary>
        /// A vibrating-wire frequency near 2200-3800 Hz, with a weekly swing and a temperature effect.
        /// </summary>
        private static float Frequency(HostedLogger logger, int channel, DateTime t, double dayPhase)
        {
            double days = (t - new DateTime(2020, 1, 1)).TotalDays;
            return (float)(2200 + 180 * channel + logger.Serial % 50 * 4
                           + 4 * Math.Sin(2 * Math.PI * days / 7 + channel)
                           - 0.3 * (SensorTemperature(channel, dayPhase) - 12));
        }

        /// <summary>
        /// A/D counts (16384 = 2.5 V) of a 3 kOhm thermistor in the agent's divider, volts = 7500 / (R + 6000).
        /// </summary>
        private static int ThermistorCounts(int channel, double dayPhase)
        {
            double kelvin = SensorTemperature(channel, dayPhase) + 273.15;
            double ohms = 3000 * Math.Exp(3950 * (1 / kelvin - 1 / 298.15));
            return (int)(7500 / (ohms + 6000) / 2.5 * 16384);
        }

        private static void PutWord(byte[] p, int offset, int value)
        {
            p[offset] = (byte)(value >> 8);
            p[offset + 1] = (byte)value;
        }

        private static void PutFloat(byte[] p, int offset, float value)
        {
            byte[] b = BitConverter.GetBytes(value);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(b);
            Array.Copy(b, 0, p, offset, 4);
        }
    }
}
