using GarveVio.Proxy;
using GarveVio.Proxy.StorageClasses;
using System;
using System.Collections.Generic;

namespace GarveVio.Api
{
    /// <summary>
    /// Contract for one connection to a sensor network; disposable, so callers release it when
    /// done, and IsExpired/LastUse let a holder decide when to drop it.
    /// </summary>
    public interface IGeoNetApi : IDisposable
    {
        bool IsExpired();
        DateTime LastUse();

        uint SerialNumber();
        string Address();

        /// <summary>
        /// Property form of the settings; the Get method below is kept only for older callers and
        /// is marked obsolete.
        /// </summary>
        NetworkSettings NetworkSettings { get; set; }
        [Obsolete("GetNetworkSettings is deprecated, please use NetworkSettings property instead.")]
        NetworkSettings GetNetworkSettings();

        DateTime GetNetworkTime();
        /// <summary>
        /// Takes a time zone id as a string rather than a DateTime, so the caller names the zone
        /// and the implementation sets the clock.
        /// </summary>
        void SetNetworkTime(string timezoneId);
        void SetNetworkScanRateMinutes(uint minutes);
        void SetNetworkDeploymentPeriodMinutes(uint minutes);

        List<NodeInfo> GetNodeInfos();
        uint GetAvailableDataArrayCount(uint arrayNumber);
        /// <summary>
        /// Overloads count arrays either from a given array number or from the time stamp of the
        /// last data already held.
        /// </summary>
        uint GetAvailableDataArrayCount(DateTime lastDataTimeStamp);
        List<PartialRawData> GetRawDataArrays(uint count, uint arrayNumber);
        /// <summary>
        /// The ref overload also reports back which array was read last, so a caller can resume
        /// from there.
        /// </summary>
        List<PartialRawData> GetRawDataArrays(uint count, uint arrayNumber, ref uint lastReadArray);
        /// <summary>
        /// Reads in batches no larger than maxReadingBatchSize, starting after the given last good
        /// data time.
        /// </summary>
        List<PartialRawData> GetRawDataArrays(uint maxReadingBatchSize, DateTime hostInfoLastGoodDataTime);

        /// <summary>
        /// Get or set the networks operating mode
        /// </summary>
        OperationalMode NetworkMode { get; set; }
        bool AirplaneMode { get; set; }

        List<INodeError> GetErrors();
        List<INodeError> GetErrors(uint serialNumber);
        void ClearErrors();

        bool EraseMemory();

        double GetMinimumOnTimeSeconds();

        /// <summary>
        /// Raised when an error arrives from the network; subscribers should unsubscribe before
        /// disposal.
        /// </summary>
        event EventHandler ErrorReceived;

        /// <summary>
        /// Sends the dataList to cloud services indicated by the apiToken
        /// </summary>
        /// <returns>0 if data sent successfully else 1</returns>
        int PushDataArraysToCloudServices(List<PartialRawData> dataList, string apiToken);
        /// <summary>
        /// Looks up and optionally updates the memory read pointer to the datetime specified
        /// </summary>
        /// <param name="overWritePointer">true to update pointer to a new value, false to simply do the lookup</param>
        /// <param name="arraysAvailable">ref to output remaining arrays to fetch</param>
        /// <returns>returns the first available allowable value if "date" cannot be found</returns>
        uint GetSetReadPointerForDate(DateTime date, bool overWritePointer, ref uint arraysAvailable);

        void TakeReadingNow();
    }
}

namespace GarveVio.Api.Alerts
{
    internal interface IFault
    {
        /// <summary>
        /// Field names keep their existing casing, including lower-case x and y; y may be null.
        /// </summary>
        bool IsAcknowledge { get; set; }
        string Message { get; set; }
        double x { get; set; }
        double? y { get; set; }
        string Type { get; set; }
    }
}
