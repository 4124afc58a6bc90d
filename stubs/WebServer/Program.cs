// Stand-in web server: this program is NOT any of the real web services. It stands in for
//  - the hosted-data JSON-RPC 2.0 server that the setting Agent/DefaultApiUrl names
//    (014 CaltetixHostedDataNetworkProxy, 012 ApiClasses; see HostedData.cs), and
//  - the plain-http hosts written in the code, which Mono reaches through the proxy named by
//    http_proxy (the request line then holds the absolute URL):
//      cal.sensorvendor.example /apiv1/LoggerInfo/?sn=     (013 GeoNetApi.GetLoggerInfo)
//      updates.example /apiv1/agentversion and /apiv1/agentfirmwareversionalerts
//                                                          (005 ProjectsController)
//      calibration.example /apiv1/<sensor type>/?sn=       (005 SensorsController.GetCalibration)
//      api.icndb.com /jokes/random                         (005 ChuckNorrisController)
// Every reply is computed from the request and a small in-memory model; nothing is fetched.
//
// Start:  mono WebServer.exe <port> [api token]       (the token defaults to "demotoken")
// Agent:  http_proxy=http://127.0.0.1:<port> in its environment, setting Agent/DefaultApiUrl
//         = http://127.0.0.1:<port>/ and a network connection "TOKEN:<api token>".
//
// Mono's HttpListener matches a proxied request (absolute URL, Host api.icndb.com, ...) only
// against a wildcard prefix, and a wildcard prefix listens on every address; requests that do
// not come from a loopback address are therefore refused with 403.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.WebServer
{
    /// <summary>
    /// Accepts requests on the port given on the command line and answers each one on a pool
    /// thread, choosing the reply by the request's host and path.
    /// </summary>
    public static class Program
    {
        private static readonly Random Random = new Random();
        private static HostedData _hostedData;

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: WebServer.exe <port> [api token]");
                return 1;
            }
            string token = args.Length > 1 ? args[1] : "demotoken";
            _hostedData = new HostedData(token, DateTime.UtcNow);

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://*:{port}/");
            listener.Start();
            Console.WriteLine($"WebServer listening on http://127.0.0.1:{port}/ (api token {token})");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int status;
            string body;
            try
            {
                if (!IPAddress.IsLoopback(request.RemoteEndPoint.Address))
                {
                    status = 403;
                    body = "\"loopback clients only\"";
                }
                else
                {
                    status = Answer(request, out body);
                }
            }
            catch (Exception ex)
            {
                status = 500;
                body = new JValue(ex.Message).ToString(Formatting.None);
            }

            Console.WriteLine($"{request.HttpMethod} {request.Url} -> {status}");
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Returns the HTTP status and sets the JSON body for one request.
        /// </summary>
        private static int Answer(HttpListenerRequest request, out string body)
        {
            string host = request.Url.Host.ToLowerInvariant();
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            string sn = request.QueryString["sn"];
            body = "\"not found\"";

            switch (host)
            {
                case "cal.sensorvendor.example":
                    if (IsPath(path, "apiv1", "LoggerInfo"))
                        return LoggerInfo(sn, out body);
                    return 404;

                case "updates.example":
                    if (IsPath(path, "apiv1", "agentversion"))
                    {
                        // The agent strips the first and last character and parses the rest as one object.
                        body = new JArray(new JObject
                        {
                            ["Version"] = "1.8.2.0",
                            ["UpdateMessage"] = "Download it from the updates page."
                        }).ToString(Formatting.None);
                        return 200;
                    }
                    if (IsPath(path, "apiv1", "agentfirmwareversionalerts"))
                    {
                        body = FirmwareVersionAlerts().ToString(Formatting.None);
                        return 200;
                    }
                    return 404;

                case "calibration.example":
                    if (path.Length == 2 && string.Equals(path[0], "apiv1", StringComparison.OrdinalIgnoreCase))
                        return Calibration(path[1], sn, out body);
                    return 404;

                case "api.icndb.com":
                    if (IsPath(path, "jokes", "random"))
                        return Joke(out body);
                    return 404;

                default:
                    // Any other host (127.0.0.1 itself, or the host of Agent/DefaultApiUrl) is the
                    // hosted-data server: one JSON-RPC call per POST, on any path.
                    if (request.HttpMethod != "POST")
                        return 404;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        body = _hostedData.Handle(reader.ReadToEnd());
                    return 200;
            }
        }

        private static bool IsPath(string[] path, params string[] expected)
        {
            if (path.Length != expected.Length)
                return false;
            for (int i = 0; i < path.Length; i++)
            {
                if (!string.Equals(path[i], expected[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// cal.sensorvendor.example: the logger's model, channel count and ship date (013 LoggerInfo).
        /// </summary>
        private static int LoggerInfo(string sn, out string body)
        {
            uint serial;
            body = "\"unknown serial number\"";
            if (!uint.TryParse(sn, NumberStyles.None, CultureInfo.InvariantCulture, out serial) || !Catalog.IsKnown(serial))
                return 404;

            body = new JObject
            {
                ["SerialNumber"] = serial,
                ["Model"] = Catalog.Model(serial),
                ["ChannelCount"] = Catalog.ChannelCount(serial),
                ["ShipDate"] = Catalog.ShipDate(serial).ToString("yyyy-MM-ddT00:00:00", CultureInfo.InvariantCulture),
                ["ErrorMessage"] = null
            }.ToString(Formatting.None);
            return 200;
        }

        /// <summary>
        /// updates.example: rows of 006 FirmwareVersionAlerts, one per logger family, each naming the
        /// firmware the stand-in loggers run.
        /// </summary>
        private static JArray FirmwareVersionAlerts()
        {
            var rows = new JArray();
            int id = 1;
            foreach (string family in Catalog.Families)
            {
                rows.Add(new JObject
                {
                    ["ID"] = id++,
                    ["ModelSubstring"] = family,
                    ["AlertBelowSerial"] = 0,
                    ["Version"] = HostedData.FirmwareVersion.ToString(CultureInfo.InvariantCulture),
                    ["UpdateMessage"] = $"Firmware {HostedData.FirmwareVersion + 2} is available for {family} loggers."
                });
            }
            return rows;
        }

        /// <summary>
        /// The sensor types 005 SensorsController tries in turn; a serial number belongs to one of them.
        /// </summary>
        private static readonly string[] SensorTypes = { "piezo", "sticks", "straingaugeserial", "rebar", "VWtiltmeters", "loadcell" };
        private static readonly string[] SensorModels = { "PZ-4500", "ST-4200", "SG-4000", "RB-4911", "TM-6350", "LC-4900" };
        private static readonly string[] SensorUnits = { "kPa", "microstrain", "microstrain", "kN", "degrees", "kN" };
        private static readonly double[] SensorRanges = { 700, 3000, 3000, 200, 15, 500 };

        /// <summary>
        /// calibration.example: the calibration sheet of a sensor (005 SensorCalibrationDto). The
        /// serial number (4 to 9 digits) picks the sensor type; any other type or serial gives 404.
        /// </summary>
        private static int Calibration(string sensorType, string sn, out string body)
        {
            uint serial;
            body = "\"unknown sensor\"";
            if (sn == null || sn.Length < 4 || sn.Length > 9 ||
                !uint.TryParse(sn, NumberStyles.None, CultureInfo.InvariantCulture, out serial))
                return 404;
            int type = (int)(serial % (uint)SensorTypes.Length);
            if (!string.Equals(sensorType, SensorTypes[type], StringComparison.OrdinalIgnoreCase))
                return 404;

            // Output = A*R^2 + B*R + C in digits R, with the zero reading R0 giving 0.
            double gageFactor = SensorRanges[type] / 4000.0 * (1 + (serial % 97) / 1000.0);
            double zeroReading = 6000 + serial % 1000;
            double polyA = gageFactor * 1e-6;
            double polyC = -(polyA * zeroReading * zeroReading + gageFactor * zeroReading);
            body = new JObject
            {
                ["ErrorMessage"] = null,
                ["SerialNumber"] = sn,
                ["Model"] = SensorModels[type],
                ["CalibrationDate"] = new DateTime(2021, 1, 1).AddDays(serial % 1000).ToString("yyyy-MM-ddT00:00:00", CultureInfo.InvariantCulture),
                ["LinearGageFactor"] = Math.Round(gageFactor, 6),
                ["PolyA"] = polyA,
                ["PolyB"] = Math.Round(gageFactor, 6),
                ["PolyC"] = Math.Round(polyC, 4),
                ["InputUnits"] = "digits",
                ["OutputUnits"] = SensorUnits[type],
                ["RangeMin"] = 0,
                ["RangeMax"] = SensorRanges[type],
                ["ThermalFactor"] = Math.Round(gageFactor * 0.01 * (1 + serial % 7), 6)
            }.ToString(Formatting.None);
            return 200;
        }

        private static readonly string[] Jokes =
        {
            "Chuck Norris does not poll the logger. The logger reports to Chuck Norris.",
            "Chuck Norris can read a vibrating wire gauge by listening to it.",
            "When Chuck Norris sets the scan rate, the readings arrive early.",
            "Chuck Norris never loses a data array. It knows better.",
            "Chuck Norris once counted to the end of the memory wrap. Twice."
        };

        /// <summary>
        /// api.icndb.com: a joke picked at random, in the shape ChuckNorrisController reads (value.joke).
        /// </summary>
        private static int Joke(out string body)
        {
            int index;
            lock (Random)
                index = Random.Next(Jokes.Length);
            body = new JObject
            {
                ["type"] = "success",
                ["value"] = new JObject { ["id"] = index + 1, ["joke"] = Jokes[index], ["categories"] = new JArray() }
            }.ToString(Formatting.None);
            return 200;
        }
    }

    /// <summary>
    /// What the stand-in knows about a logger from its serial number alone (serials 1000 to 9999999):
    /// the first digit picks the family (4: 8940 wired, 5: 8950 satellite, else 8900 radio) and the
    /// last digit the kind (0: gateway "SUP" with no channels; 1-3: "01C", 1 channel; 4-6: "04C",
    /// 4 channels; 7-9: "08C", 8 channels), as 013 ChannelMaps.MapModelNumberToDeviceType reads them.
    /// </summary>
    internal static class Catalog
    {
        public static readonly string[] Families = { "8900", "8940", "8950" };

        public static bool IsKnown(uint serial) => serial >= 1000 && serial <= 9999999;

        public static string Family(uint serial)
        {
            char first = serial.ToString(CultureInfo.InvariantCulture)[0];
            return first == '4' ? "8940" : first == '5' ? "8950" : "8900";
        }

        public static bool IsGateway(uint serial) => serial % 10 == 0;

        public static int ChannelCount(uint serial)
        {
            uint kind = serial % 10;
            return kind == 0 ? 0 : kind <= 3 ? 1 : kind <= 6 ? 4 : 8;
        }

        public static string Model(uint serial)
        {
            int channels = ChannelCount(serial);
            return Family(serial) + "-" + (channels == 0 ? "SUP" : channels.ToString("00", CultureInfo.InvariantCulture) + "C");
        }

        public static DateTime ShipDate(uint serial) => new DateTime(2020, 1, 1).AddDays(serial % 1500);
    }
}
