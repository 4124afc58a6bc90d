/*
 * Pushes an agent-side logger configuration onto an LC2 device through LC2Proxy. The constructor
 * splits the host's sensors into reading and thermistor lists, each sorted by channel. Upload
 * first checks that the device type matches the configured type, then turns logging off, reads the
 * firmware version, sets the device ID on a first upload, and writes log interval settings, scan
 * interval, memory wrap, max readings, gages, thermistors and start/stop times in that order.
 * Logging is turned back on only if it was running when Upload began. Each step appends to a
 * progress text, which is logged before any exception is rethrown so the log shows how far the
 * upload got.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Core.Logging;
using GarveVio.Api;
using GK_LC_Lib;
using Agent.GeoNet.LC4;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using System.IO.Compression;
using GarveVio.Api.MultiChannelReadings;
using Agent.GeoNet.General;

namespace Agent.GeoNet.LC2
{
    public class LC2Uploader
    {
        /// <summary>
        /// Host configuration being uploaded: device type, ID, intervals, memory and timing flags.
        /// </summary>
        private readonly LCSensorHostInfo _LC2Host;
        private readonly LC2Proxy _lc2Proxy;
        private readonly List<IGeoNetSensorInfo> _readingSensors;
        private readonly List<IGeoNetSensorInfo> _thermistorSensors;
        /// <summary>
        /// Running trace of the steps started and finished in Upload; it is only written out when a
        /// step throws.
        /// </summary>
        private string _progress;
        /// <summary>
        /// Firmware version read in Upload; R1R0Factor reads its first two elements, so gages can
        /// only be updated after it is set.
        /// </summary>
        private uint[] _firmware;

        public LC2Uploader(
            LCSensorHostInfo lc2Host,
            LC2Proxy lc2Proxy,
            List<IGeoNetSensorInfo> sensorInfos)
        {
            _LC2Host = lc2Host;
            _lc2Proxy = lc2Proxy;

            //Get the list of sensors, readable (not thermistors) sorted by channel from sensor repository
            _readingSensors = sensorInfos
                .Where(s => { return s.MappingRawDataLocation.IsReading(); })
                .OrderBy(s => s.LCChannelNumber)
                .ToList();

            _thermistorSensors = sensorInfos
                .Where(s => { return s.MappingRawDataLocation.IsThermistor(); })
                .OrderBy(s => s.LCChannelNumber)
                .ToList();

            _progress = "Progress uploading to LC2:" + Environment.NewLine;
        }

        public void Upload()
        {
            try
            {
                // The status is read once, before logging is disabled, so status.IsLogging records
                // the state to restore at the end.
                var status = _lc2Proxy.GetDataLoggerStatus();
                if (status.Lc2DeviceType != _LC2Host.DeviceTypeAsEnum())
                {
                    throw new ApplicationException(
                        string.Format("LC2 type '{0}' does not match Agent logger type '{1}'",
                                        status.Lc2DeviceType,
                                        _LC2Host.DeviceType));
                }

                _lc2Proxy.SetLogging(false);
                _progress += "DisableLogging complete" + Environment.NewLine;

                _firmware = _lc2Proxy.GetFirmwareVersion();

                // The device ID is written only on a host's first upload.
                if (_LC2Host.NeverUploaded)
                {
                    _lc2Proxy.SetId(_LC2Host.Lc2Id);
                }

                UpdateUseLogIntervals();
                _progress += "UpdateUseLogIntervals complete" + Environment.NewLine;

                UpdateLogIntervalsTable();
                _progress += "UpdateLogIntervalsTable complete" + Environment.NewLine;

                UpdateScanInterval();
                _progress += "UpdateScanInterval complete" + Environment.NewLine;

                UpdateMemoryWrap();
                _progress += "UpdateMemoryWrap complete" + Environment.NewLine;

                UpdateMaxArrays();

                UpdateGages();
                _progress += "UpdateGages complete" + Environment.NewLine;

                UpdateThermistors();
                _progress += "UpdateThermistors complete" + Environment.NewLine;

                UpdateStopStartTimes();
                _progress += "UpdateStopStartTimes complete" + Environment.NewLine;

                // if was logging enable logging
                if (status.IsLogging)
                {
                    _lc2Proxy.SetLogging(true);
                }
            }
            catch (Exception)
            {
                ApplicationLog.UseGlobalLogger(
                    new LogEntry(
                        MessageLevel.Info,
                        className,
                        _progress
                        )
                    );
                // A bare throw keeps the original exception and stack trace after the progress
                // text has been logged.
                throw;
            }
        }

        /// <summary>
        /// Hosts imported from Logview carry explicit calibration values and go through the old
        /// path; all other hosts go through the new path built from the sensor type.
        /// </summary>
        private void UpdateGages()
        {
            _progress += "Starting UpdateGages" + Environment.NewLine;

            foreach (var sensorInfo in _readingSensors)
            {
                if (_LC2Host.importedFromLogview())
                {
                    UpdateOldLCGages(sensorInfo.LCSensorType, sensorInfo, sensorInfo.LCChannelNumber);
                }
                else
                {
                    UpdateNewLCGages(sensorInfo.LCSensorType, sensorInfo, sensorInfo.LCChannelNumber);
                }
            }
        }

        /// <summary>
        /// The sensor model string must be a key in SensorMappings.SensorTypes, otherwise the
        /// dictionary lookup throws. LC2ATX devices take the single-sensor upload command; all
        /// other types take the multi-channel set command.
        /// </summary>
        private void UpdateNewLCGages(string sensorModel, IGeoNetSensorInfo sensorInfo, int channel)
        {
            var type = SensorMappings.SensorTypes[sensorModel].Type;
            LC2SensorConfig sensorConfig;

            if (sensorInfo.LinearEnabled)
            {
                sensorConfig = LC2SensorConfig.GetNewLinearConfig(channel, type, R1R0Factor(_firmware, sensorInfo));
            }
            else
            {
                sensorConfig = LC2SensorConfig.GetNewPolyConfig(channel, type);
            }

            if (this._LC2Host.DeviceTypeAsEnum() == DeviceType.LC2ATX)
                _lc2Proxy.UploadSensorSingle(sensorConfig);
            else
            _lc2Proxy.SetSensorMultiple(sensorConfig);
        }

        /// <summary>
        /// Needs Multiplier and the coefficients for the chosen mode to have values, since .Value
        /// throws on null. Polynomial terms are scaled before upload: with A = 2E-7, B = 0.0005, C
        /// = 1.5 and multiplier 2, the device gets 0.4, 1.0 and 3.0. In linear mode the gage factor
        /// is multiplied by the multiplier and by R1R0Factor, which can flip its sign.
        /// </summary>
        private void UpdateOldLCGages(string sensorModel, IGeoNetSensorInfo sensorInfo, int channel)
        {
            var type = SensorMappings.SensorTypes[sensorModel].Type;
            var gage = new LC2SensorConfig(channel, type);

            double multiplier = sensorInfo.Multiplier.Value;
            if (sensorInfo.LinearEnabled)
            {
                gage.SetLinear(
                    sensorInfo.ZeroReading.Value,
                    sensorInfo.LinearGageFactor.Value * multiplier * R1R0Factor(_firmware,sensorInfo),
                    sensorInfo.Offset.Value
                );
            }
            else
            {
                gage.SetPoly(
                    sensorInfo.PolynomialA.Value * multiplier * 1E6,
                    sensorInfo.PolynomialB.Value * multiplier * 1E3,
                    sensorInfo.PolynomialC.Value * multiplier
                );
            }

            if (this._LC2Host.DeviceTypeAsEnum() == DeviceType.LC2ATX)
                _lc2Proxy.UploadSensorSingle(gage);
            else
                _lc2Proxy.SetSensorMultiple(gage);
        }

        // Return -1 if LogIt Viewer inverted the R1/R0
        public int R1R0Factor(uint[] firmware, IGeoNetSensorInfo sensor)
        {
            uint ver1 = firmware[0];
            uint ver2 = firmware[1];
            uint version = ver1 * 100 + ver2;

            if (((this._LC2Host.DeviceTypeAsEnum() == DeviceType.LC2ATX && version >= 502) || 
                (this._LC2Host.DeviceTypeAsEnum() != DeviceType.LC2ATX && version >= 301))
                == sensor.LC_R1_R0)
                return 1;
            else
                return -1;
        }

        /// <summary>
        /// Loggers without the 'T' command skip the whole thermistor step with a warning instead of
        /// failing the upload. LC2ATX takes one thermistor type without a channel; other types are
        /// set per channel.
        /// </summary>
        private void UpdateThermistors()
        {
            _progress += "Starting UpdateThermistors" + Environment.NewLine;
            if (!_lc2Proxy.SupportsTCmd())
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Warning,
                    className, "LC2 does not support 'T' command, not updating Thermistor");
                return;
            }

            foreach (var sensorInfo in _thermistorSensors)
            {
                int thermistorType = sensorInfo.LCThermistorType;

                if (this._LC2Host.DeviceTypeAsEnum() == DeviceType.LC2ATX)
                    _lc2Proxy.SetThermistorSingle(thermistorType);
                else
                    _lc2Proxy.SetThermistorMultiple(sensorInfo.LCChannelNumber, thermistorType);
            }
        }

        private void UpdateScanInterval()
        {
            _progress += "Starting UpdateScanInterval" + Environment.NewLine;
            // The configured single interval is passed through ValidScanInterval for this device
            // type before it is sent, so the device may get a different value than the one stored.
            uint scanInterval = _LC2Host.LogInterval.SingleIntervalSeconds;
            scanInterval = LC2Proxy.ValidScanInterval(_LC2Host.DeviceTypeAsEnum(), scanInterval);
            _lc2Proxy.SetScanInterval(scanInterval);
        }

        private void UpdateMemoryWrap()
        {
            _progress += "Starting UpdateMemoryWrap" + Environment.NewLine;
            _lc2Proxy.WriteWrap(_LC2Host.MemoryWrap);
        }

        /// <summary>
        /// Only applies to LC2ATX. The device is changed only when its current 16000-reading
        /// setting differs from the host flag, and each change is logged as a warning.
        /// </summary>
        private void UpdateMaxArrays()
        {
            _progress += "Starting UpdateMaxArrays" + Environment.NewLine;
            if (this._LC2Host.DeviceTypeAsEnum() == DeviceType.LC2ATX)
            {
                uint lc2max = _lc2Proxy.GetMaxReadings();
                if ((lc2max == 16000) != _LC2Host.MaxLC2SingleReadings16000)
                {
                    ApplicationLog.UseGlobalLogger(MessageLevel.Warning,
                        className, string.Format("Updating max readings, 16000 is {0}", _LC2Host.MaxLC2SingleReadings16000));
                    _lc2Proxy.SetMaxReadings(_LC2Host.MaxLC2SingleReadings16000);
                }
            }
        }

        private void UpdateLogIntervalsTable()
        {
            _progress += "Starting UpdateLogIntervalsTable" + Environment.NewLine;
            // The interval table is sent whatever the interval type; UpdateUseLogIntervals, which
            // runs first, decides whether the device uses it.
            _lc2Proxy.SetLogarithmicIntervals(_LC2Host.LogInterval.IntervalTable);
        }

        private void UpdateUseLogIntervals()
        {
            _progress += "Starting UpdateUseLogIntervals" + Environment.NewLine;
            if (_LC2Host.LogInterval.Type == LogIntervalType.Table)
                _lc2Proxy.EnableLogTable();
            else
                _lc2Proxy.DisableLogTable();
        }

        private void UpdateStopStartTimes()
        {
            _progress += "Starting UpdateStopStartTimes" + Environment.NewLine;

            // Start and stop times are stored in UTC and converted to local time before they are
            // sent, and each one is written only when its enabled flag is set.
            if (_LC2Host.LogStartTimeEnabled)
            {
                _lc2Proxy.SetStartLoggingTime(HHMM.utcToLocal(this._LC2Host.LogStartTimeUtc));
            }

            if (_LC2Host.LogStopTimeEnabled)
            {
                _lc2Proxy.SetStopLoggingTime(HHMM.utcToLocal(this._LC2Host.LogStopTimeUtc));
            }
        }


        private static readonly string className = "Agent.GeoNet.LC2.LC2Uploader";

    }
}
