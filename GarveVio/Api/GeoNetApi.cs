/*
 * Hands out proxies for sensor networks and keeps them in one shared list, guarded by SyncLock, so
 * a later request for the same address and serial number reuses the existing proxy. Adding any
 * proxy starts a one-second timer that disposes expired proxies and prunes the list. Other static
 * helpers probe an address for its serial number with a short-lived proxy, flash firmware, fetch
 * logger details over HTTP and list the devices behind a hosted-data token. SettingsProvider must
 * be assigned before any path that reads DefaultUrl or DevUrl, since those getters call it
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSP430BSL;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Agent.Common.Collections;
using Caltetix.Server.ApiClasses.Logger;
using GarveVio.Proxy;
using GarveVio.Proxy.Transport;
using Agent.Core;
using Agent.Core.Logging;
using Agent.Core.Settings;
using Agent.Core.SensorNetworks;
using Agent.Core.Exceptions;
using Newtonsoft.Json;
using Monitor = System.Threading.Monitor;
using Task = System.Threading.Tasks.Task;

namespace GarveVio.Api
{
    public static class GeoNetApi
    {
        public static ISettingsProvider SettingsProvider = null;

        private static readonly object SyncLock = new object();
        private static readonly object TimerLock = new object();
        private static readonly List<IGeoNetApi> Proxies = new List<IGeoNetApi>();
        private static Timer _oneSecondTimer;
        /// <summary>
        /// Keeps only the latest ten messages; it stays null until the first LogResult call, so
        /// OutputLog returns an empty list until then.
        /// </summary>
        private static CircularBuffer<string> _log;

        public delegate void ApplicationLoggingDelegate(string message);

        public static List<string> OutputLog()
        {
            return _log?.ToList() ?? new List<string>();
        }

        private static string DefaultUrl => SettingsProvider.GetSetting("Agent", "DefaultApiUrl", "https://data.sensorvendor.example");
        private static string DevUrl => SettingsProvider.GetSetting("Agent", "DevApiUrl", "https://dev.sensorvendor.example");

        public static GeoNetConverter GetConverter(ISensorHostInfo sensorHost, SensorCollection sensorCollection)
        {
            return new GeoNetConverter(sensorHost, sensorCollection);
        }

        private static void LogResult(string s)
        {
            if (_log == null)
                _log = new CircularBuffer<string>(10);

            _log.Add(s);
        }

        private static void OneSecondTimerEvent(object state)
        {
            // If the previous tick is still running, this tick is skipped rather than queued
            // behind it.
            if (!Monitor.TryEnter(TimerLock))
                return;

            try
            {
                lock (SyncLock)
                {
                    foreach (var api in Proxies.Where(a => a.IsExpired()))
                    {
                        ApplicationLog.UseGlobalLogger(MessageLevel.Trace, nameof(GeoNetApi), $"time to live expired on {api.SerialNumber()}");
                        try
                        {
                            api.Dispose();
                        }
                        catch (Exception ex)
                        {
                            LogResult(ex.ToString());
                        }
                    }

                    // Only proxies whose Address() now returns null are dropped; an expired proxy
                    // that still reports an address stays in the list.
                    Proxies.RemoveAll(o => o.Address() == null);
                }
            }
            finally
            {
                Monitor.Exit(TimerLock);
            }
        }

        private static void InitializeTimer()
        {
            // The timer is created once, when the first proxy is added, and then fires every 1000
            // ms after an initial 1000 ms delay.
            if (_oneSecondTimer == null)
                _oneSecondTimer = new Timer(OneSecondTimerEvent, null, 1000, 1000);
        }

        public static IGeoNetApi GetApiForNetwork(string address, uint serialNumber)
        {
            // A cached proxy is returned only when both serial number and address match.
            var proxy = Proxies.FirstOrDefault(o => o.SerialNumber() == serialNumber && o.Address() == address);
            if (proxy != null)
                return proxy;

            // For addresses containing "COM", a cached proxy on the same address with another
            // serial number makes the request fail instead of opening a second proxy; for example,
            // "COM3" cached with serial 5 and requested with serial 7 throws.
            if (address.Contains("COM") && Proxies.Exists(o => o.Address() == address))
                throw new Exception("The port is currently in use.");
          
            return InstantiateProxy(address, serialNumber);
        }

        /// <summary>
        /// Unlike the address overload, this never looks in the cache and always adds a new proxy.
        /// </summary>
        public static IGeoNetApi GetApiForNetwork(WirelessNetworkTransport transport)
        {
            lock (SyncLock)
            {
                return InstantiateProxy(transport);
            }
        }

        private static IGeoNetApi InstantiateProxy(string address, uint serialNumber, ISettingsProvider settings)
        {
            var nodeProxy = new NodeProxyWrapper(address, serialNumber, settings);
            lock (SyncLock)
            {
                Proxies.Add(nodeProxy);
            }

            InitializeTimer();
            return nodeProxy;
        }

        private static IGeoNetApi InstantiateProxy(WirelessNetworkTransport transport)
        {
            var nodeProxy = new NodeProxyWrapper(transport);
            lock (SyncLock)
            {
                Proxies.Add(nodeProxy);
            }

            InitializeTimer();
            return nodeProxy;
        }

        private static IGeoNetApi InstantiateProxy(string address, uint serialNumber)
        {
            var nodeProxy = new NodeProxyWrapper(address, serialNumber, SettingsProvider);
            lock (SyncLock)
            {
                Proxies.Add(nodeProxy);
            }
            InitializeTimer();
            return nodeProxy;
        }

        private static IGeoNetApi InstantiateProxy(string address, uint serialNumber, ApplicationLoggingDelegate loggingDelegate)
        {
            return InstantiateProxy(address, serialNumber);
        }

        public static uint GetSerialNumber(string address)
        {
            lock (SyncLock)
            {
                // Check if we already have the node
                var proxy = Proxies.FirstOrDefault(o => o.Address() == address);
                if (proxy != null)
                    return proxy.SerialNumber();


                IGeoNetSupervisorProxy nodeProxy = null;
                try
                {
                    if (address.StartsWith("file:///"))
                    {
                        nodeProxy = new SupervisorMemoryProxy(address);
                    }
                    else if (address.ToUpper().StartsWith("TOKEN:"))
                    {
                        // Split(':')[1] keeps the text between the first and second colon, so
                        // "TOKEN:abc" passes "abc".
                        nodeProxy = new CaltetixHostedDataNetworkProxy(DefaultUrl, address.Split(':')[1], null);
                    }
                    else if (address.ToUpper().StartsWith("DTOKEN:"))
                    {
                        nodeProxy = new CaltetixHostedDataNetworkProxy(DevUrl, address.Split(':')[1], null);
                    }
                    else if (address.Contains("8910"))
                    {
                        nodeProxy = new GeoNetGen3Proxy(address, null);
                    }
                    else
                    {
                        nodeProxy = new GeoNetSupervisorProxy(address);
                    }

                    // check to get serial number
                    var _ = nodeProxy.SerialNumber;
                }
                finally
                {
                    // The proxy is disconnected even if reading the serial number throws, and that
                    // exception then propagates to the caller.
                    nodeProxy?.Disconnect();
                }

                return nodeProxy.SerialNumber;
            }
        }

        public static void UpgradeFirmwareUi()
        {
            var updater = new UpgradeDialogViewModel(new UpgradeDialog());
        }

        /// <summary>
        /// Holds the last started flasher so CancelFirmwareUpgrade can reach it; cancelling before
        /// any upgrade does nothing.
        /// </summary>
        private static FirmwareFlasher _flasher;
        public static void UpgradeFirmware(string filePath, string comPort, EventHandler<FirmwareUpdateStatusEventArgs> progressEventHandler)
        {
            _flasher = new FirmwareFlasher(comPort, filePath, progressEventHandler);

            _flasher.Flash();
        }

        public static void CancelFirmwareUpgrade()
        {
            _flasher?.CancelFlash();
        }

        private static async Task<string> GetLoggerInfo(int serialNumber)
        {
            var client = new HttpClient();
            string url = $"http://cal.sensorvendor.example/apiv1/LoggerInfo/?sn={serialNumber}";
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            HttpResponseMessage response = await client.GetAsync(url);
            // A 404 becomes HttpNotFoundException; any other non-success status throws from
            // EnsureSuccessStatusCode; otherwise the body is returned as a string.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                throw new HttpNotFoundException();
            }

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStringAsync();
        }

        public static async Task<LoggerInfo> GetLoggerInfo(string serialNumber)
        {
            //S/N need to be a number: 6bfa6f98 causes exception.
            try
            {
                // int.Parse throws on non-decimal text, and that, a 404 or any deserialization
                // failure is caught below, logged and turned into null, so callers see only a
                // result or null.
                string loggerJson = await GetLoggerInfo(int.Parse(serialNumber));
                if (loggerJson != null)
                {
                    return JsonConvert.DeserializeObject<LoggerInfo>(loggerJson);
                }

                return null;
            }
            catch (Exception ex)
            {
                string exceptionError = $"{ex.Message} while updating sn {serialNumber}";
                ApplicationLog.UseGlobalLogger(MessageLevel.Error, nameof(GeoNetApi), exceptionError);
                return null;
            }
        }

        public static List<Logger> GetNetworkLevelDevices(string apiToken)
        {
            var url = DefaultUrl;

            // The prefixes are matched case-insensitively and stripped by length: "TOKEN:" is six
            // characters and "DTOKEN:" seven, so "dtoken:abc" sends "abc" to DevUrl.
            if (apiToken.ToUpper().StartsWith("TOKEN:"))
                apiToken = apiToken.Remove(0, 6);

            if (apiToken.ToUpper().StartsWith("DTOKEN:"))
            {
                apiToken = apiToken.Remove(0, 7);
                url = DevUrl;
            }

            try
            {
                var gn = new CaltetixHostedDataNetworkProxy(url, apiToken, null);
                // All four device categories are requested, and any failure, including one from
                // the proxy constructor, is rethrown as a friendlier exception.
                string[] types = {"gateway", "supervisor", "standalone", "unknown"};
                return gn.GetAllDevicesForToken(new List<string>(types));
            }
            catch (Exception ex)
            {
                throw NodeProxyWrapper.ConvertToFriendlyException(ex);
            }
        }
    }
}
