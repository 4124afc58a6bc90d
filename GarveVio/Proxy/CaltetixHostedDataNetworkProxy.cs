/*
 * Gives a monitoring network hosted on a remote Caltetix server the same proxy interfaces used for
 * locally connected loggers, by sending JSON queries over HTTP for each operation. Each request
 * builds a fresh WebPortManager, tags the query with the next value of the shared _queryId
 * counter, and runs it through QueryAndResponse, which uses FinishedReadCriteria to decide when
 * the reply is complete. Settings properties read the device's current LoggerConfig through
 * GetNetworkSettings, change the relevant fields and write the whole Geonet and Logging sections
 * back through UpdateNetworkSettings. Data reads list a device's partial addresses, fetch packets
 * per address and decode them in ConvertPartialPacketData, while uploads Base64-encode
 * PartialRawData bytes. Operations built on local array numbering either throw or return fixed
 * values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Agent.Core.Logging;
using Agent.Core.Misc;

using GarveVio.Proxy.StorageClasses;

using Caltetix.Server;
using Caltetix.Server.ApiClasses;
using Caltetix.Server.ApiClasses.GetAllPartials;
using Caltetix.Server.ApiClasses.GetPartialData;
using Caltetix.Server.ApiClasses.Logger;
using Caltetix.Server.ApiClasses.UploadPartialPackets;

using ProtocolHelper.Serial;
using ProtocolHelper.TCP;

namespace GarveVio.Proxy
{
    /// <summary>
    /// Implements index-based data-access via the Caltetix http request API
    /// This proxy initiates conversations with the remote server as opposed to passively wating for POSTs from the server
    /// </summary>
    public class CaltetixHostedDataNetworkProxy : IGeoNetSupervisorProxy, INodeProxy
    {
        /// <summary>
        /// Source name attached to log entries written by this class.
        /// </summary>
        const string ThisClassName = "CaltetixHostedDataNetworkProxy";

        /// <summary>
        /// Get-only and never assigned here, so it always reads as 0.
        /// </summary>
        public short NumberOfDevices { get; }
        /// <summary>
        /// Reads and writes go to the server on every access, with no local caching. A
        /// DeploymentMode of 0 maps to Normal and any other value maps to Deploy.
        /// </summary>
        public OperationalMode Mode
        {
            get
            {
                if (GetNetworkSettings(SerialNumber).Geonet.DeploymentMode == 0)
                {
                    return OperationalMode.Normal;
                }
                else
                {
                    return OperationalMode.Deploy;
                }   
            }

            set
            {
                // Read-modify-write: the full current config is fetched first so that sending it
                // back leaves every other Geonet and Logging field unchanged.
                var active = GetNetworkSettings(SerialNumber);
                active.Geonet.DeploymentMode = (value == OperationalMode.Normal) ? 0 : 1;
                UpdateNetworkSettings(active);
            }
        }

        /// <summary>
        /// A node list is available for all network types
        /// </summary>
        public List<NodeStatus> GetNodeList { get; } = new List<NodeStatus>();

        /// <summary>
        /// Shared request counter. Every query takes the current value and then increments it, so
        /// requests from one instance carry increasing ids starting at 1.
        /// </summary>
        private int _queryId = 1;
        private readonly string _serverUrl;
        private readonly string _apiToken;

        public CaltetixHostedDataNetworkProxy(string ApiUrl, string token, string serialNumber)
        {
            // A null URL falls back to the built-in default server address.
            _serverUrl = ApiUrl ?? "https://data.loggerhost.example";

            ApplicationLog.UseGlobalLogger(new LogEntry(MessageLevel.debug, ThisClassName, $"connecting to {_serverUrl}"));

            // With a null serial number, SerialNumber stays 0. A non-numeric string makes
            // uint.Parse throw, which fails construction.
            if (serialNumber != null)
            {
                SerialNumber = uint.Parse(serialNumber);
            }

            _apiToken = token;
        }

        /// <summary>
        /// Returns fixed duty-cycle values rather than values read from the device, and the setter
        /// discards what it is given.
        /// </summary>
        public NetworkDutyCycle RadioDutyCycleNormal
        {
            get
            {
                return new NetworkDutyCycle(0.5, 179.5);
            }

            set
            {
            }
        }

        /// <summary>
        /// Fixed deploy-mode duty cycle; like the normal one, assignments are ignored.
        /// </summary>
        public NetworkDutyCycle RadioDutyCycleDeploy
        {
            get
            {
                return new NetworkDutyCycle(0.5, 9.5);

            }

            set
            {
            }
        }

        public bool AirplaneMode { get; set; } = false;

        /// <summary>
        /// Creates and returns new PortManager. Here to centralize function and to keep from having to kill other connections to port
        /// </summary>
        private WebPortManager PortManager => new WebPortManager(_serverUrl);

        /// <summary>
        /// Settings which are "custom" are set here
        /// </summary>
        /// <param name="config"></param>
        private void UpdateNetworkSettings(LoggerConfig config)
        {
            // Only the Geonet and Logging sections of the config are copied into the request. The
            // server's response is read into results but not inspected, so a rejected update
            // raises no error here.
            WebPortManager port = PortManager;
            var query = new ConfigureLoggerRequest(_apiToken, SerialNumber.ToString());
            query.id = _queryId++;

            query.@params.geonet = config.Geonet;
            query.@params.logging = config.Logging;

            var results = new Caltetix.Server.ApiClasses.Logger.ConfigureLoggerResponse();
            var qnr = new QueryAndResponse<ConfigureLoggerRequest,Caltetix.Server.ApiClasses.Logger.ConfigureLoggerResponse>(port, FinishedReadCriteria);
            qnr.SendAndReceive(query, ref results);

        }

        /// <summary>
        /// returns the network settings by serial number
        /// </summary>
        /// <param name="serialNumber"></param>
        private LoggerConfig GetNetworkSettings(uint serialNumber)
        {
            // Besides returning the config, this call sets Version from the device's firmware.
            // Settings relies on that, so it must call this method before it parses Version.
            IPortManager port = PortManager;
            var device = GetDevice(port, serialNumber.ToString());
            Version = device.Properties.Firmware.Version;
            // Only these node types carry a usable configuration. Any other type gets a
            // default-constructed LoggerConfig instead of the device's own.
            var networkTypes = new List<string>() {"gateway", "supervisor", "standalone"};
            if (networkTypes.Contains(device.Properties.NodeType))
            {
                return device.Configuration;
            }
            else
            {
                return new LoggerConfig();
            }
        }

        /// <summary>
        /// Each get and each set costs a full device query, and a set also costs a configure
        /// request.
        /// </summary>
        public ushort DeployPeriodMinutes
        {
            get => (ushort)GetNetworkSettings(SerialNumber).Geonet.DeploymentPeriod;
            set
            {
                var active = GetNetworkSettings(SerialNumber);
                active.Geonet.DeploymentPeriod = value;
                UpdateNetworkSettings(active);
            }
        }

        public uint ScanIntervalMinutes
        {
            // The server's ReadInterval is cast to ushort before being widened to uint, so the
            // getter never returns more than 65535.
            get => (ushort)GetNetworkSettings(SerialNumber).Logging.ReadInterval;
            set
            {
                var active = GetNetworkSettings(SerialNumber);
                active.Logging.ReadInterval = (int)value;
                UpdateNetworkSettings(active);
            }
        }
        public uint SerialNumber { get; private set; }
        public string Version { get; private set; } 
        /// <summary>
        /// Array numbering does not exist for this hosted network, so these array-number methods
        /// throw.
        /// </summary>
        public uint ArrayNumber()
        {
            throw new NotImplementedException();
        }

        public uint FirstArrayNumberAvailable()
        {
            throw new NotImplementedException("Array number is not used for this proxy type");
        }



        /// <summary>
        /// Reports the local machine's UTC clock, because node time is not read from the remote
        /// device.
        /// </summary>
        public DateTime GetNodeTimeUtc()
        {
            return DateTime.UtcNow;
        }

        public void SetNetworkTime(string timezoneId)
        {
            // Converts the current UTC instant into the portal time zone. The offset is then taken
            // at that local time, so it reflects daylight saving in force now. For example, a zone
            // five hours behind UTC yields -300 minutes.
            DateTime ptime = PortalTimeZoneUtil.UtctoTZ(DateTime.UtcNow, PortalTimeZoneUtil.ReturnPortalTimezone(timezoneId));
            Int16 utcOffsetMinutes = (short)PortalTimeZoneUtil.customTimeZoneInfos.Find(o => o.Id == PortalTimeZoneUtil.ReturnPortalTimezone(timezoneId)).GetUtcOffset(ptime).TotalMinutes;

            var config = GetNetworkSettings(SerialNumber);
            config.Geonet.UtcOffset = utcOffsetMinutes;
            UpdateNetworkSettings(config);
        }

        /// <summary>
        /// Always returns true with no remote effect.
        /// </summary>
        public bool ResetMemory()
        {
            // don't have direct access to for by-this-approach managed archives
            return true;
        }

        /// <summary>
        /// Currently not supported by this proxy
        /// </summary>
        /// <param name="arrayCount"></param>
        /// <param name="startArrayNumber"></param>
        /// <exception cref="ApplicationException"></exception>
        public List<PartialRawData> GetPartialRawDatas(uint arrayCount, uint startArrayNumber)
        {
            throw new ApplicationException("Method is invalid for this proxy type");
        }

        /// <summary>
        /// Converts the packets of an API response into partial raw data
        /// </summary>
        /// <param name="response"></param>
        private List<PartialRawData> ConvertPartialPacketData(GetPartialDataResponse response)
        {
            // An empty packet list short-circuits to an empty result.
            var converted = new List<PartialRawData>();

            if (response.result.partialPackets.Count <= 0)
            {
                return converted;
            }

            foreach (var packet in response.result.partialPackets)
            {
                var prd = new PartialRawData();

                // The response address is split on '/'. For "/123/00D0/" the parts are "", "123",
                // "00D0" and "", which gives SerialNumber 123 and Code 0x00D0 (208). All packets
                // in one response share that serial and code.
                string[] parts = response.result.address.Split(new char[] {'/'});
                prd.SerialNumber = UInt32.Parse(parts[1]);
                prd.Code =  Convert.ToUInt16(("0x"+parts[2]), 16);
                // Packet timestamps are marked as UTC without shifting the clock value.
                prd.SampleTime = DateTime.SpecifyKind(packet.timestamp, DateTimeKind.Utc);

                var payloadBytes = Convert.FromBase64String(packet.value);
                // Version is read big-endian from payload bytes 16 and 17. Bytes 0x01 and 0x02
                // give 1*256 + 2 = 258.
                prd.Version = (ushort)(payloadBytes[16] * 256 + payloadBytes[17]);

                // The payload must match the length of a freshly created PartialRawData's RawData
                // buffer exactly. A mismatched packet is logged and skipped, and the remaining
                // packets are still converted.
                if (payloadBytes.Length != prd.RawData.Length)
                {
                    // The partial data rejection this is usually an error and isn't always easy to trouble shoot.
                    ApplicationLog.UseGlobalLogger(MessageLevel.error, ThisClassName, $"data payload of length {payloadBytes.Length} rejected from API");
                    continue;
                }

                prd.RawData = payloadBytes;

                converted.Add(prd);

            }
            return converted;
        }

        /// <summary>
        /// Constructs partial addresses for each sensor 
        /// </summary> 
        /// <param name="arrayCount">Not efectively implemented. Parsing function only acceptes a single sensor address</param>
        /// <param name="startTime"></param>
        public List<PartialRawData> GetPartialRawDatas(uint arrayCount, DateTime startTime)
        {
            // addressing constructed from serialid
            ConcurrentBag<PartialRawData> rawDataCollection = new ConcurrentBag<PartialRawData>();
            // Failures are collected per address, so one bad address does not stop the others.
            // They are logged as warnings after the loop finishes.
            ConcurrentQueue<Exception> exceptions = new ConcurrentQueue<Exception>();
            // A parallelism of 1 makes addresses run one at a time. That keeps the shared _queryId
            // increments and server load sequential.
            var options = new ParallelOptions() { MaxDegreeOfParallelism = 1 };

            // The address list comes from a separate server query, sorted ordinally.
            Parallel.ForEach(PartialAddressesForSerialId(SerialNumber.ToString()), options, (address) =>
            {
                try
                {
                    // The query window runs from startTime to one day past now, so packets with
                    // timestamps slightly ahead of the local clock are still included.
                    var request = new GetPartialDataQuery(address, startTime, DateTime.UtcNow.AddDays(1));
                    request.id = _queryId++;
                    request.@params.apiToken = _apiToken;
                    // arrayCount becomes the page size, so it limits how many packets come back
                    // per address rather than across all addresses.
                    request.@params.pageSize = (int)arrayCount;

                    var response = new GetPartialDataResponse();
                    IPortManager thisport = PortManager;
                    var qar = new QueryAndResponse<GetPartialDataQuery, GetPartialDataResponse>(thisport, FinishedReadCriteria);
                    qar.SendAndReceive(request, ref response);

                    foreach (var item in ConvertPartialPacketData(response))
                    {
                        rawDataCollection.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    exceptions.Enqueue(ex);
                }
            });

            foreach (var error in exceptions)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.warning, ThisClassName, error.Message);
            }

            // ConcurrentBag does not preserve insertion order, so the returned list is not
            // guaranteed to follow address or time order.
            return rawDataCollection.ToList();
        }

        /// <summary>
        /// criterea for determining if selection of bytes is complete
        /// </summary>
        /// <param name="response"></param>
        /// <returns>If no starting markers are detected there has been a communication error</returns>
        private bool FinishedReadCriteria(ref byte[] response)
        {
            // A reply counts as complete when at least one '{' has arrived and the counts of '{'
            // and '}' bytes are equal. "{\"a\":{}}" gives 2 and 2, so it is complete. "{\"a\":{"
            // gives 2 and 0, so reading continues. Zero '{' bytes always mean not finished.
            var start = 0;
            var stop = 0;
            start += response.Count(b => b == (byte)'{');
            stop += response.Count(b => b == (byte)'}');
            if (start == 0)
            {
                return false;
            }
            else
            {
                return start == stop;
            }
        }

        /// <summary>
        /// Errors generated by this proxy
        /// </summary>
        public ushort ErrorCount { get; }
        /// <summary>
        /// Builds a new empty list on each call; no errors are tracked here.
        /// </summary>
        public List<INodeError> GetErrors()
        {
            return new List<INodeError>();
        }

        /// <summary>
        /// "clear" the local error flag. does not clear remote flag
        /// </summary>
        public bool ClearErrors()
        {
            // Only a local acknowledgement; nothing is sent to the server.
            return true;
        }
        public bool Connect()
        {
            // Connection isn't maintained between requests
            return true;
        }
        public bool Disconnect()
        {
            // connections are automatically closed after requests
            return true;
        }





        /// <summary>
        ///  Not available for shared archive type
        /// </summary>
        /// <param name="startArray"></param>
        /// <exception cref="ApplicationException"></exception>
        public uint ArrayCountByNumber(uint startArray)
        {
            // This just doesn't make sense for this type of network
            throw new ApplicationException("method is invalid for this type of proxy");
        }


        /// <summary>
        /// Asks the server for every partial address registered under the serial id. The addresses
        /// are returned in ordinal sort order so that reads of them follow a stable sequence.
        /// </summary>
        private string[] PartialAddressesForSerialId(string serialId)
        {
            WebPortManager port = PortManager;
            // addressing constructed from serialid
            var query = new GetAllPartialsQuery();
            query.id = _queryId++;
            query.@params.serialId = serialId;
            query.@params.apiToken = _apiToken;

            var response = new GetAllPartialsResponse();
            var qar = new QueryAndResponse<GetAllPartialsQuery, GetAllPartialsResponse>(port, FinishedReadCriteria);
            qar.SendAndReceive(query, ref response);

            return response.result.addresses.OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// indexs a non-standard periodic data type acording to average yearly reporting frequency
        /// </summary>
        /// <param name="startDate"></param>
        public uint ArrayCountByDate(DateTime startDate)
        {
            using IPortManager port = PortManager;
            // The count stays 0 if the query fails, so a server or parsing error returns 0 rather
            // than throwing.
            int total_count = 0;
            try
            {
                // Counts only the 00D0 address of this device.
                var address = $"/{SerialNumber}/00D0/";
                var query = new GetPartialDataQuery(address, startDate, DateTime.UtcNow.AddDays(1));
                query.id = _queryId++;
                query.@params.apiToken = _apiToken;
                // With one packet per page, totalPages equals the number of packets in the window.
                // For example, 37 packets since startDate give totalPages 37 and a return value of
                // 37.
                query.@params.pageSize = 1;
                query.@params.address = address;

                var response = new GetPartialDataResponse();
                var qr = new QueryAndResponse<GetPartialDataQuery, GetPartialDataResponse>(port, FinishedReadCriteria);
                qr.SendAndReceive(query, ref response);
                ApplicationLog.UseGlobalLogger(MessageLevel.debug, ThisClassName, $"{response.result.totalPages} arrays available for {address}");
                total_count += response.result.totalPages;
            }
            catch (Exception ex)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.warning, "CaltetixHostedNetworkProxy", $"{ex.Message}, Couldn't access {SerialNumber} information");
            }

            return (uint)total_count;
        }

        /// <summary>
        /// Always reports channel 1.
        /// </summary>
        public ushort GetChannelNumber()
        {
            return 1;
        }

        /// <summary>
        /// The balance of networks and types in this system make defining the contents of this method impractical
        /// This should be evolved into returning an empty list or modified to make a superficial array in the typical manner
        /// </summary>
        public List<NodeStatus> GetNetworkStatus()
        {
            // Each status carries only the serial number of a NodeInfo; no other status fields are
            // filled in.
            var items = new List<NodeStatus>();
            foreach (var info in GetAllNodeInfos())
            {
                items.Add(new NodeStatus() { SerialNumber = info.SerialNumber });
            }

            return items;
        }

        public List<NodeStatus> GetNetworkStatus(Action<double> func)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Returns null when the server has no packet at the node's 00D0 address. Otherwise the
        /// NodeInfo is unpacked from the first converted packet.
        /// </summary>
        private NodeInfo GetNodeInfo(string serialNumber)
        {

            WebPortManager port = PortManager;
            var rq = new GetPartialDataQuery($"/{serialNumber}/00D0/");
            rq.id = _queryId++;
            rq.@params.apiToken = _apiToken;
            // Requests page -1 with a single packet per page, whatever the server takes that page
            // index to mean.
            rq.@params.page = -1;
            rq.@params.pageSize = 1;

            var response = new GetPartialDataResponse();
            var qr = new QueryAndResponse<GetPartialDataQuery, GetPartialDataResponse>(port, FinishedReadCriteria);
            qr.SendAndReceive(rq, ref response);

            NodeInfo ni = null;

            if (response.result.partialPackets.Count > 0)
            {
                ni = new NodeInfo();
                var converted = ConvertPartialPacketData(response);

                ni.UnPackWithPartialData(converted.First());
            }

            return ni;
        }
        /// <summary>
        /// The queried device's own info comes first. When it has no data the result is empty, and
        /// no child loggers are searched at all.
        /// </summary>
        public List<NodeInfo> GetAllNodeInfos()
        {
            using IPortManager port = PortManager;
            var infos = new ConcurrentBag<NodeInfo>();
            Caltetix.Server.ApiClasses.Logger.Logger device = GetDevice(port, SerialNumber.ToString());

            var gatewayInfo = GetNodeInfo(device.SerialId);
            if (gatewayInfo != null)
            {
                infos.Add(gatewayInfo);
                // Only supervisor and gateway devices have child loggers searched. The search
                // filters on this device's serial as gateway and on the listed data types.
                if (device.Properties.NodeType == "supervisor" || device.Properties.NodeType == "gateway")
                {
                    var q = new FindLoggersQuery(new FindLoggersParams()
                    {
                        apiToken = _apiToken,
                        Properties = { Gateway = device.SerialNumber },
                        Filters = new LoggerFilters()
                        {
                            DataTypes = new List<string> { "avw", "mems", "ats" }
                        }
                    });
                    var r = new FindLoggersResponse();

                    var qr = new QueryAndResponse<FindLoggersQuery, FindLoggersResponse>(port, FinishedReadCriteria);
                    qr.SendAndReceive(q, ref r);


                    var exceptions = new ConcurrentQueue<Exception>();
                    // Child lookups run with default parallelism, and each one makes its own port
                    // and request. Nodes with no data are logged and left out, and exceptions are
                    // queued and logged as warnings afterwards.
                    Parallel.ForEach(r.Result.DeviceIds, (id) =>
                    {
                        try
                        {
                            var nodeInfo = GetNodeInfo(id);
                            if (nodeInfo != null)
                            {
                                infos.Add(nodeInfo);
                            }
                            else
                            {
                                ApplicationLog.UseGlobalLogger(MessageLevel.warning, ThisClassName, $"{id} has no data");
                            }
                        }
                        catch (Exception ex)
                        {
                            exceptions.Enqueue(ex);
                        }
                    });

                    foreach (var error in exceptions)
                    {
                        ApplicationLog.UseGlobalLogger(MessageLevel.warning, ThisClassName, error.Message);
                    }
                }
            }

            // Because infos is a ConcurrentBag, the list order is not guaranteed, and the gateway
            // is not necessarily first.
            return infos.ToList();
        }

        public NetworkSettings Settings
        {
            get
            {
                // Fetching the config first also refreshes Version, which the next line parses. A
                // non-numeric firmware version makes Int32.Parse throw.
                var config = GetNetworkSettings(SerialNumber);
                if (Int32.Parse(Version) < 1000)
                {
                    // For firmware below 1000, radio times are stored as scaled integers: on-time
                    // in milliseconds and off-time in hundredths of a second. RadioOnTime 500
                    // becomes 0.5 s, and RadioOffTime 17950 becomes 179.5 s.
                    return new NetworkSettings()
                    {
                        ScanRate = (uint)config.Logging.ReadInterval,
                        DeploymentTimeout = (uint)config.Geonet.DeploymentPeriod,
                        Channel = GetChannelNumber(),
                        NormalNetworkDutySetting = new NetworkDutyCycle(config.Geonet.RadioOnTime / 1000.0, config.Geonet.RadioOffTime / 100.0),
                        DeployNetworkDutySetting = new NetworkDutyCycle(config.Geonet.RadioOnTime / 1000.0, 8.7),
                        Mode = (config.Geonet.DeploymentMode == 1) ? OperationalMode.Deploy : OperationalMode.Normal,
                        UtcOffsetMinutes = (short)config.Geonet.UtcOffset
                    };
                }
                else
                {
                    // Firmware 1000 and above exposes only the scan rate, and every other setting
                    // is left null or default.
                    return new NetworkSettings()
                    {
                        ScanRate = (uint)config.Logging.ReadInterval
                    };
                }
            }

            set
            {
                // The current config is fetched so that fields not covered by the branch below are
                // sent back unchanged.
                var config = GetNetworkSettings(SerialNumber);
                if (Int32.Parse(Version) < 1000)
                {
                    if(value.DeploymentTimeout.HasValue)
                    {
                        // The deployment period is changed only when a timeout is supplied.
                        config.Geonet.DeploymentPeriod = (ushort)value.DeploymentTimeout.Value;
                    }
                    // Applies the inverse of the getter's scaling: 0.5 s becomes 500 and 179.5 s
                    // becomes 17950. Fractions beyond that precision are truncated by the int
                    // cast.
                    config.Geonet.RadioOnTime = (int)(value.NormalNetworkDutySetting.OnTimeSeconds * 1000);
                    config.Geonet.RadioOffTime = (int)(value.NormalNetworkDutySetting.OffTimeSeconds * 100);
                    config.Geonet.DeploymentMode = (value.Mode == OperationalMode.Normal) ? 0 : 1;
                    config.Geonet.UtcOffset = value.UtcOffsetMinutes;
                }
                else
                {
                    // On newer firmware only ScanRate is applied, and only when it has a value.
                    if(value.ScanRate.HasValue)
                    {
                        config.Logging.ReadInterval = (int)value.ScanRate.Value;
                    }
                }

                UpdateNetworkSettings(config);
            }
        }

        /// <summary>
        /// Swaps each pair of adjacent bytes in place
        /// </summary>
        /// <param name="inBytes"></param>
        private byte[] SwapAllBytes(byte[] inBytes)
        {
            // Swaps in place and returns the same array instance. With an odd length the last byte
            // stays put, so [1,2,3] becomes [2,1,3].
            for (int i = 0; i < inBytes.Length - 1; i = i + 2)
            {
                var temp_a = inBytes[i];
                inBytes[i] = inBytes[i + 1];
                inBytes[i + 1] = temp_a;
            }
            return inBytes;
        }

        /// <summary>
        /// Pushes supplied data to data-base (any devices which collect data for push must point to this)
        /// </summary>
        /// <param name="data">collection of partial raw data for push</param>
        public int PushDataToCloudServer(List<PartialRawData> data)
        {
            // All items go in a single upload request.
            IPortManager port = PortManager;

            var request = new UploadPartialPacketsRequest(_apiToken);
            request.id = _queryId++;

            var packets = new List<string>();

            foreach (var item in data)
            {
                // Each item is serialized by AsBytes and Base64-encoded as a separate packet
                // string.
                packets.Add(Convert.ToBase64String(item.AsBytes()));
            }

            request.@params.partialPackets = new List<string>(packets);

            var response = new UploadPartialPacketsResponse();
            var qr = new QueryAndResponse<UploadPartialPacketsRequest, UploadPartialPacketsResponse>(port, FinishedReadCriteria);
            qr.SendAndReceive(request, ref response);

            // Returns the server's count of processed packets, which may be lower than data.Count.
            return response.result.processed;
        }

        /// <summary>
        /// example of how to send information to another server
        /// </summary>
        /// <param name="data">complete data reading for push</param>
        public void PushDataToCloudServer(List<GeoNetFullDataReading> data)
        {
            // Unlike the other overload, nothing from the response is returned to the caller.
            IPortManager port = new WebPortManager(_serverUrl);

            var request = new UploadPartialPacketsRequest(_apiToken);
            request.id = _queryId++;

            var packets = new List<string>();

            foreach (var reading in data)
            {
                foreach (var partial in reading.RawDatas)
                {
                    // Each partial is stamped with its reading's serial number and time before
                    // serialization. This changes the caller's PartialRawData objects.
                    partial.SerialNumber = reading.SerialNumber;
                    partial.SampleTime = reading.Time;
                    packets.Add(Convert.ToBase64String(partial.AsBytes()));
                }
            }

            request.@params.partialPackets = new List<string>(packets);

            var response = new UploadPartialPacketsResponse();
            var qr = new QueryAndResponse<UploadPartialPacketsRequest, UploadPartialPacketsResponse>(port, FinishedReadCriteria);
            qr.SendAndReceive(request, ref response);
        }

        /// <summary>
        /// returns the network content by device type
        /// </summary>
        /// <param name="port"></param>
        /// <param name="sn"></param>
        private Caltetix.Server.ApiClasses.Logger.Logger GetDevice(IPortManager port, string sn)
        {
            // Fetches one logger record by serial id. Callers read its Properties and
            // Configuration, and GetNetworkSettings also takes the firmware version from it.
            var request = new GetLoggerQuery(_apiToken, sn);
            request.id = _queryId++;

            var results = new GetLoggerResponse();
            var qr = new QueryAndResponse<GetLoggerQuery, GetLoggerResponse>(port, FinishedReadCriteria);
            qr.SendAndReceive(request, ref results);

            return results.Result;
        }

        public List<Caltetix.Server.ApiClasses.Logger.Logger> GetAllDevicesForToken(List<string> nodeTypes)
        {
            var devices = new List<Caltetix.Server.ApiClasses.Logger.Logger>();
            IPortManager port = PortManager;

            // A null nodeTypes leaves the node-type filter unset.
            var request = new FindLoggersQuery(_apiToken);
            request.id = _queryId++;
            if (nodeTypes != null)
            {
                request.@params.Properties.NodeTypes = nodeTypes;
            }

            var results = new FindLoggersResponse();
            var qr = new QueryAndResponse<FindLoggersQuery, FindLoggersResponse>(port, FinishedReadCriteria);
            qr.SendAndReceive(request, ref results);

            // Each id is fetched with its own request on the same port. Ids that fail are skipped
            // silently, so the result can be shorter than DeviceIds.
            foreach (var id in results.Result.DeviceIds)
            {
                try
                {
                    devices.Add(GetDevice(port, id));
                }
                catch
                {
                }
            }

            return devices;
        }

        /// <summary>
        /// Date-to-array mapping and read pointers depend on local array numbering, so both of
        /// these methods throw.
        /// </summary>
        public uint GetArrayForDate(DateTime startDate)
        {
            throw new NotImplementedException("Not a valid method for this device type"); 
        }

        public bool SetReadPointer(uint arrayNumber)
        {
            throw new NotImplementedException("Not a valid method for this device type");
        }
    }
}
