/*
 * Wraps one device-access proxy behind a lock and turns its failures into friendly API exceptions.
 * A constructor picks the proxy from a serial transport or from the form of an address string, and
 * sets the keep-alive time to match. Nearly every public call follows one pattern: take _syncLock,
 * stamp _lastUse, call the proxy, and rethrow any exception through ConvertToFriendlyException.
 * IsExpired compares the time since the last stamp with the keep-alive, and Dispose disconnects
 * and drops the proxy. Raw-data reads also advance the caller's array pointer, or set it back to
 * zero when checks on the returned data call for a reset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Agent.Common.Collections;
using Agent.Core.Logging;
using Agent.Core.Settings;
using GarveVio.Api.Exceptions;
using GarveVio.Proxy;
using GarveVio.Proxy.StorageClasses;
using GarveVio.Proxy.Transport;

namespace GarveVio.Api
{
    internal class NodeProxyWrapper : IGeoNetApi, IDisposable
    {
        private ISettingsProvider _settings;
        private IGeoNetSupervisorProxy _currentProxy;
        /// <summary>
        /// Receives constructor failure texts and a Dispose entry; it is created with a size of 10.
        /// </summary>
        private readonly CircularBuffer<string> _messageLog;
        /// <summary>
        /// Refreshed by each locked call; IsExpired measures idle time from this value.
        /// </summary>
        private DateTime _lastUse;
        private readonly uint _serialNumber;
        private string _address;
        private const string ThisClassName = "LoggerProxyWrapper";

        public event EventHandler ErrorReceived;
        public bool IsExpired()
        {
            // Example: a TCP wrapper with keep-alive 20 that was last used 25 s ago gives 25 > 20,
            // so it is expired; at exactly 20 s it is not.
            return (DateTime.Now - LastUse()).TotalSeconds > _keepAliveTime;
        }

        public DateTime LastUse()
        {
            return _lastUse;
        }

        public uint SerialNumber()
        {
            return _serialNumber;
        }

        public string Address()
        {
            return _address;
        }

        private string DefaultUrl { get { return _settings.GetSetting("Agent", "DefaultApiUrl", "https://data.sensorcloud.example"); } }
        private string DevUrl { get { return _settings.GetSetting("Agent", "DevApiUrl", "https://dev.sensorcloud.example"); } }
        /// <summary>
        /// Seconds of allowed idle time. It stays at this 10 for memory-file and Gen3 proxies,
        /// because the constructors only override it for serial, hosted and plain TCP paths.
        /// </summary>
        private readonly int _keepAliveTime = 10;
        /// <summary>
        /// Guards _currentProxy and _lastUse across threads.
        /// </summary>
        private readonly object _syncLock = new object();

        /// <summary>
        /// Serial-transport path: the serial number is read from the device and the address is the
        /// transport's port name. _settings stays null here, so the setting lookups in the raw-data
        /// reads fall back to their built-in defaults.
        /// </summary>
        internal NodeProxyWrapper(WirelessNetworkTransport transport)
        {
            _messageLog = new CircularBuffer<string>(10u);
            _lastUse = DateTime.Now;

            try
            {
                _currentProxy = new GeoNetSupervisorProxy(transport);
                _keepAliveTime = ComKeepAlive;
                _serialNumber = _currentProxy.SerialNumber;
                _address = transport.SerialPortName;
            }
            catch (Exception e)
            {
                // Only the message text reaches the converted exception, so the full exception
                // text is put in the log first.
                _messageLog.Add(e.ToString());
                throw ConvertToFriendlyException(e);
            }
        }

        internal NodeProxyWrapper(string address, uint serialNumber, ISettingsProvider settings)
        {
            _settings = settings;
            _messageLog = new CircularBuffer<string>(10u);
            _lastUse = DateTime.Now;

            try
            {
                // The order of these tests decides the proxy: for example "COM8910" contains
                // "8910" and gets the Gen3 proxy, not the serial one.
                if (address.StartsWith("file:///"))
                {
                    _currentProxy = new SupervisorMemoryProxy(address, serialNumber);
                }
                else if (address.Contains("8910"))
                {
                    _currentProxy = new GeoNetGen3Proxy(address, serialNumber.ToString());
                }
                else if (address.StartsWith("COM"))
                {
                    _currentProxy = new GeoNetSupervisorProxy(address, serialNumber);
                    _keepAliveTime = ComKeepAlive;
                }
                else if (address.ToUpper().Contains("TOKEN:"))
                {
                    // The tests use an upper-cased copy, so they ignore case. "dtoken:abc" matches
                    // TOKEN:, starts with DTOKEN and uses the dev URL. The token passed on is
                    // "abc", taken from the original string with its case kept; anything after a
                    // second colon is dropped.
                    var url = address.ToUpper().StartsWith("DTOKEN") ? DevUrl : DefaultUrl;
                    _currentProxy = new CaltetixHostedDataNetworkProxy(url, address.Split(':')[1], serialNumber.ToString());
                    _keepAliveTime = TCPKeepAlive;
                }
                else
                {
                    // Any other address, for example a host name, gets the supervisor proxy over
                    // TCP with the 20-second keep-alive.
                    _currentProxy = new GeoNetSupervisorProxy(address, serialNumber);
                    _keepAliveTime = TCPKeepAlive;
                }
                // Here the serial number is the caller's value, not read from the device as in the
                // transport constructor.
                _serialNumber = serialNumber;
                _address = address;
            }
            catch (Exception e)
            {
                _messageLog.Add(e.ToString());
                throw ConvertToFriendlyException(e);
            }
        }

        /// <summary>
        /// Cleanly closes TCP or Serial connection
        /// </summary>
        public void Dispose()
        {
            lock (_syncLock)
            {
                _messageLog.Add("GeoNetApi.Dispose");
                try
                {
                    // If Disconnect throws, the exception leaves before the next two lines run, so
                    // the proxy and address stay set.
                    _currentProxy?.Disconnect();
                }
                catch (Exception e)
                {
                    throw ConvertToFriendlyException(e);
                }
                _currentProxy = null;
                _address = null;
            }
        }

        /// <summary>
        /// This goes straight to the proxy, without the lock, a _lastUse stamp or exception
        /// conversion.
        /// </summary>
        public bool AirplaneMode
        {
            get
            {
                return _currentProxy.AirplaneMode;
            }
            set
            {
                _currentProxy.AirplaneMode = value;
            }
        }

        public NetworkSettings NetworkSettings
        {
            get
            {
                lock (_syncLock)
                {
                    _lastUse = DateTime.Now;
                    NetworkSettings result;
                    try
                    {
                        result = _currentProxy.Settings;
                    }
                    catch (Exception e)
                    {
                        throw ConvertToFriendlyException(e);
                    }
                    // Each read writes the settings' text to the application log.
                    ApplicationLog.QuickLog(result.ToString());
                    return result;
                }
            }
            set
            {
                lock (_syncLock)
                {
                    _lastUse = DateTime.Now;
                    try
                    {
                        _currentProxy.Settings = value;
                    }
                    catch (Exception e)
                    {
                        throw ConvertToFriendlyException(e);
                    }
                }
            }
        }
        public NetworkSettings GetNetworkSettings()
        {
            lock (_syncLock)
            {
                // The property takes _syncLock again on the same thread; C# locks are reentrant,
                // so this does not block.
                return NetworkSettings;
            }
        }

        public DateTime GetNetworkTime()
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                DateTime result;
                try
                {
                    result = _currentProxy.GetNodeTimeUtc();
                }
                catch (Exception e)
                {
                    throw ConvertToFriendlyException(e);
                }
                return result;
            }
        }
        public void SetNetworkTime(string timezoneId)
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                try
                {
                    _currentProxy.SetNetworkTime(timezoneId);
                }
                catch (Exception e)
                {
                    throw ConvertToFriendlyException(e);
                }
            }
        }

        public void SetNetworkScanRateMinutes(uint minutes)
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                try
                {
                    _currentProxy.ScanIntervalMinutes = minutes;
                }
                catch (Exception e)
                {
                    throw ConvertToFriendlyException(e);
                }
            }
        }

        public void SetNetworkDeploymentPeriodMinutes(uint minutes)
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                try
                {
                    // The cast to ushort keeps only the low 16 bits in an unchecked context, so
                    // 70000 would arrive as 4464.
                    _currentProxy.DeployPeriodMinutes = (ushort) minutes;
                }
                catch (Exception e)
                {
                    throw ConvertToFriendlyException(e);
                }
            }
        }

        public List<NodeInfo> GetNodeInfos()
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                List<NodeInfo> result;
                try
                {
                    result = _currentProxy.GetAllNodeInfos();
                    // RemoveAll edits the proxy's list in place and returns the number removed.
                    // One log line is written however many zero-serial entries there were.
                    if (result.RemoveAll(o => o.SerialNumber == 0) > 0)
                    {
                        ApplicationLog.UseGlobalLogger(MessageLevel.Info, "NodeProxyWrapper","node with serial number == 0 received");
                    }
                }
                catch (Exception e)
                {
                    throw ConvertToFriendlyException(e);
                }
                return result;
            }
        }

        public uint GetAvailableDataArrayCount(uint arrayNumber)
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                uint result;
                try
                {
                    result = _currentProxy.ArrayCountByNumber(arrayNumber);
                }
                catch (Exception e)
                {
                    throw ConvertToFriendlyException(e);
                }
                return result;
            }
        }
        public uint GetAvailableDataArrayCount(DateTime lastDataTimeStamp)
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                uint result;
                try
                {
                    result = _currentProxy.ArrayCountByDate(lastDataTimeStamp);
                }
                catch (Exception e)
                {
                    throw ConvertToFriendlyException(e);
                }
                return result;
            }
        }

        [Obsolete("This method is deprecated, please use overload instead.")]
        public List<PartialRawData> GetRawDataArrays(uint count, uint arrayNumber)
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                List<PartialRawData> results;
                try
                {
                    results = _currentProxy.GetPartialRawDatas(count, arrayNumber);
                }
                catch (Exception e)
                {
                    throw ConvertToFriendlyException(e);
                }
                // Stamping again after the read makes idle time count from the end of a possibly
                // long transfer.
                _lastUse = DateTime.Now;
                return results;
            }
        }
        public List<PartialRawData> GetRawDataArrays(uint count, uint arrayNumber, ref uint lastReadArray)
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                List<PartialRawData> result;
                var wasReset = false;
                try
                {
                    // The start is raised to the first array the memory proxy has available, and
                    // the caller's pointer follows it. For example, arrayNumber 5 with first
                    // available 12 makes both 12.
                    if (_currentProxy is SupervisorMemoryProxy)
                    {
                        lastReadArray = arrayNumber =
                            Math.Max(arrayNumber, _currentProxy.FirstArrayNumberAvailable());
                    }
                    result = _currentProxy.GetPartialRawDatas(count, arrayNumber);
                    // Gen3 reads return here, leaving lastReadArray unchanged and skipping the
                    // reset checks.
                    if (_currentProxy is GeoNetGen3Proxy)
                        return result;

                    // AutomaticWrapReset defaults to true, also when there is no settings
                    // provider. A value that bool.Parse cannot read throws and is converted below.
                    if (bool.Parse(_settings?.GetSetting(ThisClassName, "AutomaticWrapReset", true.ToString()) ?? true.ToString()))
                    {
                        wasReset = CheckLastReadArrayResetCondition(arrayNumber, result);
                    }
                    if (wasReset)
                    {
                        lastReadArray = 0;
                        ApplicationLog.UseGlobalLogger(MessageLevel.Info, ThisClassName,
                            ">>>>> automatic reset of array pointer <<<<<");
                    }
                    else
                    {
                        // Otherwise the pointer advances by the number of arrays returned, through
                        // DataCommon.
                        DataCommon.IncrementArrayNumber(ref lastReadArray, result.Count);
                    }
                }
                catch (Exception e)
                {
                    throw ConvertToFriendlyException(e);
                }
                _lastUse = DateTime.Now;
                return result;
            }
        }

        /// <summary>
        /// Decides whether the caller's read pointer should go back to zero. The checks run only
        /// when the proxy's own array number is below the requested one, and the first check that
        /// matches wins. Any exception is logged and counts as no reset, so it never reaches the
        /// caller.
        /// </summary>
        private bool CheckLastReadArrayResetCondition(uint arrayNumber, List<PartialRawData> result)
        {
            try
            {
                if (_currentProxy.ArrayNumber() < arrayNumber)
                {
                    // More than half must be empty: with 5 arrays, 5/2 is 2 in integer division,
                    // so 3 empty arrays are needed.
                    if (result.Sum(prd => prd.IsEmptyArray ? 1 : 0) > result.Count/2)
                    {
                        ApplicationLog.UseGlobalLogger(MessageLevel.Info, ThisClassName, ">>>>> empty data blocks <<<<<");
                        return true;
                    }
                    // Compares the version of the first batch entry among 20 packets read from
                    // array 0 with that of the last batch entry just read. If both are missing,
                    // the versions count as equal; if only one is missing, they differ.
                    var firstPacket =
                        _currentProxy.GetPartialRawDatas(20, 0).FirstOrDefault(o => o.Code == (int)PacketType.BatchEntry);
                    var lastBatch = result.LastOrDefault(o => o.Code == (int)PacketType.BatchEntry);
                    if (firstPacket?.Version != lastBatch?.Version)
                    {
                        ApplicationLog.UseGlobalLogger(MessageLevel.Info, ThisClassName, ">>>>> version change <<<<<");
                        return true;
                    }
                    // The default renders as "50000". More arrays than the threshold from
                    // arrayNumber onward triggers the reset; a setting that int.Parse cannot read
                    // lands in the catch and means no reset.
                    var threshold = int.Parse(_settings?.GetSetting(ThisClassName, "ExcessiveDataThreshold", 50e3.ToString()) ?? 50e3.ToString());
                    if (_currentProxy.ArrayCountByNumber(arrayNumber) > threshold)
                    {
                        ApplicationLog.UseGlobalLogger(MessageLevel.Info, ThisClassName, ">>>>> high data count <<<<<");
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Info, "LoggerProxy", e.Message);
            }

            return false;
        }

        /// <summary>
        /// Unlike the other reads, a failure here is logged and an empty list is returned instead
        /// of an exception.
        /// </summary>
        public List<PartialRawData> GetRawDataArrays(uint count, DateTime hostInfoLastGoodDataTime)
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                var result = new List<PartialRawData>();
                try
                {
                    result = _currentProxy.GetPartialRawDatas(count, hostInfoLastGoodDataTime);
                }
                catch (Exception e)
                {
                    ApplicationLog.UseGlobalLogger(MessageLevel.Info,"NodeProxyWrapper",ConvertToFriendlyException(e).Message);
                }
                _lastUse = DateTime.Now;
                return result;
            }
        }

        #region Mode administration
            public OperationalMode NetworkMode
            {
                get
                {
                    lock (_syncLock)
                    {
                        _lastUse = DateTime.Now;
                        OperationalMode result;
                        try
                        {
                            result = _currentProxy.Mode;
                        }
                        catch (Exception e)
                        {
                            throw ConvertToFriendlyException(e);
                        }
                        return result;
                    }
                }
                set
                {
                    lock (_syncLock)
                    {
                        _lastUse = DateTime.Now;
                        // A request for WiredToUsb is ignored without error, though _lastUse is
                        // still stamped.
                        if (value == OperationalMode.WiredToUsb)
                            return;
                        try
                        {
                            _currentProxy.Mode = value;
                        }
                        catch (Exception e)
                        {
                            throw ConvertToFriendlyException(e);
                        }

                    }
                }
            }


        #endregion Mode administration
        #region Error Management

        public List<INodeError> GetErrors()
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                List<INodeError> result;
                try
                {
                    // No errors gives null, not an empty list, so callers must check for null.
                    if (_currentProxy.ErrorCount == 0)
                    {
                        return null;
                    }
                    result = _currentProxy.GetErrors();
                }
                catch (Exception e)
                {
                    throw ConvertToFriendlyException(e);
                }
                return result;
            }
        }

        /// <summary>
        /// Filters the proxy's error list by serial number. It returns null when the device has no
        /// errors at all, but an empty list when all errors belong to other nodes.
        /// </summary>
        public List<INodeError> GetErrors(uint serialNumber)
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                var result = new List<INodeError>();

                try
                {
                    if (_currentProxy.ErrorCount == 0)
                    {
                        return null;
                    }
                    var errors = _currentProxy.GetErrors();
                    foreach (var error in errors)
                    {
                        if (error.SerialNumber == serialNumber)
                        {
                            result.Add(error);
                        }
                    }
                }
                catch (Exception e)
                {
                    throw ConvertToFriendlyException(e);
                }
                return result;
            }
        }
        public void ClearErrors()
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                try
                {
                    _currentProxy.ClearErrors();
                }
                catch (Exception e)
                {
                    throw ConvertToFriendlyException(e);
                }
            }
        }

        #endregion Error Management

        public bool EraseMemory()
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                try
                {
                    return _currentProxy.ResetMemory();
                }
                catch
                {
                    // Any failure is replaced by this fixed message and the original exception is
                    // discarded.
                    throw new GeoNetApiException("Could not reset memory, please reset the supervisor or node and try again");
                }
            }
        }
        /// <summary>
        /// Finds the array that matches a date and reports how many arrays are counted from it. The
        /// device read pointer moves there only when overWritePointer is true.
        /// </summary>
        public uint GetSetReadPointerForDate(DateTime date, bool overWritePointer, ref uint arraysAvailable)
        {
            lock (_syncLock)
            {
                _lastUse = DateTime.Now;
                try
                {
                    // arraysAvailable first holds the count from array 1. Because it is passed by
                    // ref, that value stays with the caller if a later step throws.
                    arraysAvailable = _currentProxy.ArrayCountByNumber(1);
                    uint result = _currentProxy.GetArrayForDate(date);
                    arraysAvailable = _currentProxy.ArrayCountByNumber(result);
                    if (overWritePointer)
                    {
                        _currentProxy.SetReadPointer(result);
                    }

                    return result;
                }
                catch(Exception e)
                {
                    // Errors here keep their raw message instead of passing through
                    // ConvertToFriendlyException.
                    throw new GeoNetApiException(e.Message);
                }
            }
        }

        protected virtual void OnErrorRecieved()
        {
            // The null-conditional call does nothing when there are no subscribers.
            ErrorReceived?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Sums an on-time for each device in the node table, in seconds: 0.15 for a network
        /// supervisor or SIB node, 0.05 for Formel, and 0.30 for Fusion, FormelInDtm or Pfid. Any
        /// other type throws. Example: a supervisor plus two Formel nodes gives 0.25, raised to the
        /// 0.5 floor; a supervisor plus three Fusion nodes gives 1.05. GetNodeInfos has already
        /// dropped zero-serial entries and takes the lock itself.
        /// </summary>
        public double GetMinimumOnTimeSeconds()
        {
            var info = GetNodeInfos();
            double duration = 0;
            foreach (NodeInfo host in info)
            {
                var config = ConfigInfo.ConfigInfoFactory(host.Version, host.Configuration);
                // The supervisor check comes first, so a supervisor's firmware type is never
                // examined.
                if (config.IsNetSuper)
                {
                    duration += 0.15;
                    continue;
                }
                if (config.GetFirmwareNodeType() == ConfigInfo.FirmwareNodeType.FormelNode)
                {
                    duration += 0.05;
                }
                else if (config.GetFirmwareNodeType() == ConfigInfo.FirmwareNodeType.SIBNode)
                {
                    duration += 0.15;
                }
                else if (config.GetFirmwareNodeType() == ConfigInfo.FirmwareNodeType.FusionNode || config.GetFirmwareNodeType() == ConfigInfo.FirmwareNodeType.FormelInDtmNode || config.GetFirmwareNodeType() == ConfigInfo.FirmwareNodeType.PfidNode)
                {
                    duration += 0.30;
                }
                else
                {
                    throw new GeoNetApiException("An unknown device exists in the device table");
                }
            }
            // minimum 1/2 second 
            return Math.Max(0.5, duration);
        }
        /// <summary>
        /// Tests the message against known patterns in order. The first match returns a fixed text
        /// and drops the original message. An unmatched exception keeps its message, which is also
        /// copied into Source. Example: a message starting "Access to the port" becomes the
        /// port-in-use text.
        /// </summary>
        internal static GeoNetApiException ConvertToFriendlyException(Exception e)
        {
            var friendlyException = new GeoNetApiException(e.Message) { Source = e.Message };
            if (e.Message.StartsWith("Access to the port"))
            {
                return new GeoNetApiException("The port is in use by another program");
            }
            if (e.Message.Contains("-32603"))
            {
                return new GeoNetApiException("The server did not respond to this request, please try again later");
            }
            if (e.Message.Contains("-32002"))
            {
                return new GeoNetApiException("This token was not recognized by the server");
            }
            if (e.Message.Contains("Object reference"))
            {
                return new GeoNetApiException("Some of the request did not succeed");
            }
            return friendlyException;
        }

        public int PushDataArraysToCloudServices(List<PartialRawData> dataList, string apiToken)
        {
            // Only the hosted proxy can push. An empty list, or any other proxy, returns 0 without
            // sending.
            if (dataList.Count == 0)
            {
                return 0;
            }
            if (!(_currentProxy is CaltetixHostedDataNetworkProxy))
                return 0;

            DataCommon.ReportPacketTypeCounts(dataList);

            var index = 0;
            var tryCount = 0;
            var proxy = (CaltetixHostedDataNetworkProxy)_currentProxy;

            // ReSharper disable once TooWideLocalVariableScope
            List<PartialRawData> arrays;
            do
            {
                // Each batch holds up to 100 arrays starting at index. index moves only by the
                // count the server accepted, so unsent arrays start the next batch, while tryCount
                // grows by the full batch size. With 250 arrays: 100 of 100 are sent, then 90 of
                // 100 (index 190, tried 200), then arrays 190 to 249 (tried 260), and the loop
                // ends because attempts reached 250.
                arrays = dataList.GetRange(index, dataList.Count - index > 100 ? 100 : dataList.Count - index);
                tryCount += arrays.Count;
                index += proxy.PushDataToCloudServer(arrays);
                ApplicationLog.UseGlobalLogger(MessageLevel.Trace, "NodeProxyWrapper", $"tried = {tryCount}, sent = {index}");
            }
            while (tryCount < dataList.Count);
            ApplicationLog.UseGlobalLogger(MessageLevel.Trace, "NodeProxyWrapper", $"sent {index} of {dataList.Count} arrays to server");

            // The total accepted by the server, which can be less than dataList.Count.
            return index;
        }

        /// <summary>
        /// This does nothing for hosted, memory-file and Gen3 proxies. Every other proxy is cast to
        /// GeoNetSupervisorProxy.
        /// </summary>
        public void TakeReadingNow()
        {
            if (_currentProxy is CaltetixHostedDataNetworkProxy || _currentProxy is SupervisorMemoryProxy || _currentProxy is GeoNetGen3Proxy)
                return;

            ((GeoNetSupervisorProxy) _currentProxy).TakeReadingNow();
        }

        /// <summary>
        /// Keep-alive seconds for TCP and hosted proxies; ComKeepAlive applies to serial
        /// connections.
        /// </summary>
        private static int TCPKeepAlive = 20;
        private static readonly int ComKeepAlive = 10;
    }
}
