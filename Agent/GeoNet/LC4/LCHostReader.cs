/*
 * Downloads new data arrays from one LC host through a proxy, turns each into a reading, stores
 * the readings and keeps a per-host Download record of progress. The constructor loads or creates
 * that record, whose LastReadArray marks the last array stored. GetReading asks the proxy how many
 * arrays follow that number, reads them in batches inside a time budget, back-converts and upserts
 * them, then saves the record. On an exception the record is saved with LastReadArray set back to
 * the last stored array and the exception's message, and the exception is rethrown.
 */
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.General;
using Agent.GeoNet.LC2;
using GarveVio.Api;
using GarveVio.LC4.Proxy;
using GK_LC_Lib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agent.GeoNet.LC4
{
    public class LCHostReader : ISensorHostProxy<LCSensorHostInfo>
    {
        #region contructors / privates
        private readonly ISensorHostReadingRepository _readingRepository;
        private readonly IDownloadRepository _downloadRepository;
        private readonly IGeonetSensorInfoRepository _sensorRepository;

        /// <summary>
        /// Set only after arrays were read and stored; a poll that finds nothing unread leaves it
        /// unchanged.
        /// </summary>
        public DateTime LastGoodCommunicationTime { get; private set; }
        public LCSensorHostInfo HostInfo { get; set; }
        /// <summary>
        /// Unread count reported by the proxy in the latest GetReading; zero means the host is
        /// caught up.
        /// </summary>
        public uint UnreadArrays { get; set; }
        public Download Download { get; set; }

        /// <summary>
        /// True when the repository held no Download record for this host when the reader was
        /// built; LCPollingService then adjusts sensor assignment start dates.
        /// </summary>
        public bool firstDownload { get; }

        public LCHostReader(ISensorHostReadingRepository readingRepository, IDownloadRepository downloadRepository, IGeonetSensorInfoRepository sensorRepository, LCSensorHostInfo hostInfo)
        {
            _readingRepository = readingRepository;
            _downloadRepository = downloadRepository;
            _sensorRepository = sensorRepository;

            HostInfo = hostInfo;
            Download = _downloadRepository.GetDownloadInfo(HostInfo.HostId);
            firstDownload = (Download == null);
            if (Download == null)
                Download = new Download(HostInfo.HostId);
            // Reset for each new reader, so the first GetReading of a reader gets the shorter
            // 2-second budget.
            Download.NumberOfArraysRead = 0;
        }
        #endregion


        public bool GetReading(bool firstHost)
        {
            ApplicationLog.UseGlobalLogger(MessageLevel.Trace, "LCHostReader", $"GetReading entered for host '{HostInfo.Name}'");

            bool result;
            // Captured before any reading so the catch block can restore the position of the last
            // stored array.
            uint lastStoredArray = Download.LastReadArray;
            try
            {
                using (ILCProxy psudoLC = GeoNetFactory.LCProxyFactory(HostInfo))
                {
                    UnreadArrays = 0;
                    uint iNextArrayToRead = Download.LastReadArray + 1;
                    // Asks for arrays starting after the last stored one, so already stored arrays
                    // are not read again.
                    UnreadArrays = psudoLC.GetUnreadArraysCount(iNextArrayToRead);

                    // UnreadArrays is unsigned, so this is the zero case: the record is saved as
                    // "polling complete" and the host counts as done.
                    if (UnreadArrays <= 0)
                    {
                        UpdateGoodDownload();
                        result = true;
                    }
                    else
                    {

                        var dtStart = DateTime.UtcNow;

                        uint iRemainingUnread = UnreadArrays;

                        // The converter is built from the sensor info of this host's node.
                        var lc2BackConverter = new LC2BackConverter(_sensorRepository.GetSensorInfoForNode(HostInfo.HostId).ToList(), HostInfo);

                        ApplicationLog.UseGlobalLogger(MessageLevel.Trace, "LCHostReader", $"Starting remainingUnread {iRemainingUnread}");

                        // The LC2 file settings are read from an LC2Proxy only; the LC4 proxy
                        // reads its arrays by number alone.
                        LC2Proxy lcProxy2 = psudoLC as LC2Proxy;

                        // File verification is used only with an LC2 proxy that reports a
                        // non-blank id.
                        bool verifyFile = lcProxy2 != null && !string.IsNullOrWhiteSpace(lcProxy2.GetId());
                        Agent.Core.SensorNetworks.DateFormat.Type dateFormat = lcProxy2?.GetDateFormat() ?? default;
                        Agent.Core.SensorNetworks.TimeFormat.Type timeFormat = lcProxy2?.GetTimeFormat() ?? default;
                        uint maxReadings = lcProxy2?.GetMaxReadings() ?? 0;

                        var dataReadings = new List<LCDataReading>();
                        // The budget is checked before each batch, so a batch started just before
                        // it runs out still completes.
                        var maxSecondsInLoops = (Download.NumberOfArraysRead == 0 ? 2 : 10);

                        while (iRemainingUnread > 0 && DateTime.UtcNow.Subtract(dtStart).TotalSeconds < maxSecondsInLoops)
                        {
                            // Batches hold at most 20 arrays: 45 unread gives batches of 20, 20
                            // and 5.
                            uint iCountToRead = Math.Min(iRemainingUnread, 20);

                            ApplicationLog.UseGlobalLogger(MessageLevel.Trace, "LCHostReader", $"count {iCountToRead}");


                            var arrayDatas = lcProxy2?.GetArrays(iNextArrayToRead, iCountToRead, maxReadings, verifyFile, dateFormat, timeFormat) ?? ((GarveVioLC4Proxy)psudoLC).GetArrays(iNextArrayToRead, iCountToRead);


                            foreach (var arrayData in arrayDatas)
                            {

                                var dataReading = arrayData.GetLCDataReading(HostInfo.HostId);

                                dataReading = lc2BackConverter.BackConvert(dataReading);
                                dataReadings.Add(dataReading);

                                // LastReadArray follows each returned array's own number, in the
                                // order the proxy returns them.
                                Download.LastReadArray = arrayData.ArrayNum;
                            }

                            // Continues after the last array actually returned, so a short batch
                            // does not make the next request skip ahead.
                            iNextArrayToRead = Download.LastReadArray + 1;
                            // The requested size is subtracted, not the number returned, so the
                            // loop runs at most one batch per 20 arrays counted at the start.
                            iRemainingUnread -= iCountToRead;

                            ApplicationLog.UseGlobalLogger(MessageLevel.Trace, "LCHostReader", $"remaining unread after loop {iRemainingUnread}");
                        }



                        // Readings are stored only after the loop ends. An exception in any batch
                        // loses every reading gathered so far in this call, so the record
                        // written in the catch block carries the last stored LastReadArray.
                        _readingRepository.UpsertReadings(dataReadings);
                        // Once stored, this position becomes the rollback point for a later
                        // failure in this call.
                        lastStoredArray = Download.LastReadArray;

                        // A nonzero count gives later calls on this reader the 10-second budget.
                        Download.NumberOfArraysRead += (uint)dataReadings.Count;
                        UpdateGoodDownload();

                        // Recounts so arrays left over by the time budget, or arriving meanwhile,
                        // are reported.
                        UnreadArrays = psudoLC.GetUnreadArraysCount(Download.LastReadArray + 1);
                        ApplicationLog.UseGlobalLogger(MessageLevel.Trace, "LCHostReader", $"UnreadArays {UnreadArrays}");
                        LastGoodCommunicationTime = DateTime.UtcNow;




                        // False tells LCPollingService more arrays remain, so the host stays
                        // queued for the next tick.
                        result = (UnreadArrays == 0);
                    }
                }
            }
            catch (Exception e)
            {
                if (Download != null)
                {
                    Download.LastReadArray = lastStoredArray;
                    Download.LastUpdated = DateTime.UtcNow;
                    Download.Message = "Exception polling LC: " + e.Message;
                    _downloadRepository.UpsertDownloadInfo(Download);
                }
                // Rethrown so the caller can remove the host and handle the error.
                throw;
            }
            return result;
        }


        /// <summary>
        /// Persists the whole Download record, including LastReadArray and NumberOfArraysRead,
        /// along with the time and message.
        /// </summary>
        void UpdateGoodDownload()
        {
            Download.LastUpdated = DateTime.UtcNow;
            Download.Message = "polling complete";
            _downloadRepository.UpsertDownloadInfo(Download);
        }
    }
}
