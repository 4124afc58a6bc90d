/*
 * Pushes a host's logger configuration to an LC4 device through the proxy as a fixed sequence of
 * register writes. Upload reads the device's control registers once, then sets the logger type,
 * tags a never-uploaded device with the host id, turns interval tables off when moving to a single
 * interval, and resets calibration registers. It then writes per-channel gage and thermistor
 * types, clears start/stop bits, and writes the timers and interval table. Last come the main
 * control register and memory wrap. Progress text accumulates throughout and is logged as critical
 * if any step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Agent.Core.Logging;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using GarveVio.Api;
using GarveVio.LC4.Proxy;
using GarveVio.LC4.Proxy.StorageClasses;

namespace Agent.GeoNet.LC4
{
    public class LC4Uploader
    {
        private static readonly string className = "Agent.GeoNet.LC4.LC4Uploader";
        private readonly ILogWriter _logWriter;
        private readonly LCSensorHostInfo _LC4Host;
        private readonly GarveVioLC4Proxy _lc4Proxy;
        private readonly List<IGeoNetSensorInfo> _readingSensors;
        private readonly List<IGeoNetSensorInfo> _thermistorSensors;
        /// <summary>
        /// Appended to as each step starts and finishes, and never reset, so a second Upload on the
        /// same instance appends to the earlier text.
        /// </summary>
        private string _progress;

        public LC4Uploader(ILogWriter logWriter, LCSensorHostInfo lc4Host, GarveVioLC4Proxy lc4Proxy, List<IGeoNetSensorInfo> sensorInfos)
        {
            _logWriter = logWriter;
            _LC4Host = lc4Host;
            _lc4Proxy = lc4Proxy;
            // Only sensors mapped to reading or thermistor locations are kept, sorted by channel
            // number. Channel numbers are later used as 1-based array slots, so channel 1 is slot
            // 0.
            _readingSensors = sensorInfos
                .Where(s => s.MappingRawDataLocation.IsReading())
                .OrderBy(s => s.LCChannelNumber)
                .ToList();
            _thermistorSensors = sensorInfos
                .Where(s => s.MappingRawDataLocation.IsThermistor())
                .OrderBy(s => s.LCChannelNumber)
                .ToList();

            _progress = "Progress uploading to LC4:" + Environment.NewLine;
        }

        public void Upload()
        {
            try
            {
                //Get current values from the device
                LC4ControlRegData remoteControl = _lc4Proxy.GetCommonData(true);

                // Runs before anything else. When the type differs, it is written at once and
                // followed by a three-second pause before any other register is touched.
                WriteLoggerType(remoteControl.GetModbusControl1());
                _progress += "write logger type complete" + Environment.NewLine;

                //If never uploaded before then tag the device with GK_MON_ID register
                if (_LC4Host.NeverUploaded)
                {
                    _lc4Proxy.SetID(_LC4Host.HostId);
                }

                HandleSwitchingOffIntervalsTable(remoteControl.GetModbusControl1());
                _progress += "HandleSwitchingOffIntervalsTable complete" + Environment.NewLine;

                UpdateCalcParams();
                _progress += "UpdateCalcParams complete" + Environment.NewLine;

                _lc4Proxy.GageTypes = UpdateSensorTypes();
                _progress += "UpdateSensorTypes complete" + Environment.NewLine;

                _lc4Proxy.ThermTypes = UpdateThermistorTypes();
                _progress += "UpdateThermistorTypes complete" + Environment.NewLine;

                // Has to run before the timers are written. The final control write may turn start
                // and stop back on from the host flags.
                ClearTimerBitsIfNecessary(remoteControl, _lc4Proxy);

                TimersData timersData = UpdateDailyTimers(remoteControl);
                _lc4Proxy.WriteConfigData("StoreTimers", timersData, 32155);
                _progress += "UpdateDailyTimers complete" + Environment.NewLine;

                _lc4Proxy.StoreIntervalsTable(UpdateLogIntervals());
                _progress += "Log Intervals Table complete" + Environment.NewLine;

                //This needs to go last, it can enable the htype timers, and they cannot be written to while the timers are enabled
                ModbusControl1 modbusControl1 = UpdateModbusControl1(remoteControl.GetModbusControl1());
                _lc4Proxy.WriteModbusControl1(modbusControl1);
                _progress += "UpdateModbusControl1 complete" + Environment.NewLine;

                // No progress line follows this write, so a failure here logs a text ending at the
                // control register step.
                _lc4Proxy.WriteWrap(_LC4Host.MemoryWrap);
            }
            catch (Exception)
            {
                // Rethrows after logging so the caller still gets the original exception with its
                // stack trace.
                _logWriter.AddEntry(new LogEntry(MessageLevel.Critical, className, _progress));
                throw;
            }
        }

        /// <summary>
        /// Reads the device's gage factor, zero reading and offset arrays only for their lengths.
        /// It writes back arrays of the same length filled with 1, 0 and 0, then switches the
        /// device to linear calculation.
        /// </summary>
        private void UpdateCalcParams()
        {
            _progress += "Starting UpdateCalcParams" + Environment.NewLine;

            //Write "Why" Calcs
            LC4_SensorChansFloatArrayData gageFactors = _lc4Proxy.GageFactors;
            _lc4Proxy.GageFactors = CreateFloatData(gageFactors.FloatArray.Length, 1.0f);

            LC4_SensorChansFloatArrayData zeroReadings = _lc4Proxy.ZeroReadings;
            _lc4Proxy.ZeroReadings = CreateFloatData(zeroReadings.FloatArray.Length, 0.0f);

            LC4_SensorChansFloatArrayData gageOffsets = _lc4Proxy.GageOffsets;
            _lc4Proxy.GageOffsets = CreateFloatData(gageOffsets.FloatArray.Length, 0.0f);

            _lc4Proxy.SetLinearCalc();
        }

        /// <summary>
        /// Returns an array of the given length, every slot set to value, which is also passed as
        /// the second constructor argument; a length of 0 gives an empty array.
        /// </summary>
        public LC4_SensorChansFloatArrayData CreateFloatData(int length, float value)
        {
            float[] data = new float[length];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = value;
            }
            return new LC4_SensorChansFloatArrayData(data, value);
        }

        /// <summary>
        /// Every gage slot starts at 0, and each reading sensor then fills slot channel-1 with the
        /// numeric type mapped from its LC sensor type, so unused channels stay 0. A channel of 0
        /// or above the array length throws IndexOutOfRangeException. When two sensors share a
        /// channel, the one later in the original list wins, since OrderBy is stable.
        /// </summary>
        public LC4_GageOrThermTypesData UpdateSensorTypes()
        {
            _progress += "Starting UpdateSensorTypes" + Environment.NewLine;
            LC4_GageOrThermTypesData gageTypeData = new LC4_GageOrThermTypesData(global::GarveVio.LC4.Proxy.Transport.SensorGroupTypes.GAGE);
            for (int i = 0; i < gageTypeData.SensorTypes.Length; i++)
            {
                gageTypeData.SensorTypes[i] = 0;
            }

            foreach (IGeoNetSensorInfo sensor in _readingSensors)
            {
                gageTypeData.SensorTypes[sensor.LCChannelNumber - 1] = SensorMappings.SensorTypes[sensor.LCSensorType].Type;
            }

            return gageTypeData;
        }

        /// <summary>
        /// Same scheme for thermistor channels, storing each sensor's thermistor type cast to
        /// ushort.
        /// </summary>
        private LC4_GageOrThermTypesData UpdateThermistorTypes()
        {
            _progress += "Starting UpdateThermistorTypes" + Environment.NewLine;
            LC4_GageOrThermTypesData thermTypeData = new LC4_GageOrThermTypesData(global::GarveVio.LC4.Proxy.Transport.SensorGroupTypes.THERMISTOR);
            for (int i = 0; i < thermTypeData.SensorTypes.Length; i++)
            {
                thermTypeData.SensorTypes[i] = 0;
            }

            foreach (IGeoNetSensorInfo sensor in _thermistorSensors)
            {
                thermTypeData.SensorTypes[sensor.LCChannelNumber - 1] = (ushort)sensor.LCThermistorType;
            }

            return thermTypeData;
        }

        /// <summary>
        /// If start or stop is set on the device, both are cleared and written immediately,
        /// followed by a two-second pause; otherwise nothing is written.
        /// </summary>
        private void ClearTimerBitsIfNecessary(LC4ControlRegData controlData, GarveVioLC4Proxy lc4Proxy)
        {
            ModbusControl1 modbusControl1 = controlData.GetModbusControl1();
            if (modbusControl1.Enabled(ModbusControl1.BIT_START) ||
                modbusControl1.Enabled(ModbusControl1.BIT_STOP))
            {
                modbusControl1.EnableStart(false);
                modbusControl1.EnableStop(false);
                lc4Proxy.WriteModbusControl1(modbusControl1);
                Thread.Sleep(2000);
            }
        }

        private TimersData UpdateDailyTimers(LC4ControlRegData controlData)
        {

            _progress += "Starting UpdateDailyTimers" + Environment.NewLine;
            TimersData timersData = new TimersData();

            //Convert total seconds to HH:MM:SS for writing to register
            TimeSpan tsInterval = new TimeSpan(0, 0, (int)_LC4Host.LogInterval.SingleIntervalSeconds);
            timersData.scanHours.Value = (ushort)tsInterval.Hours;
            timersData.scanMinutes.Value = (ushort)tsInterval.Minutes;
            timersData.scanSeconds.Value = (ushort)tsInterval.Seconds;

            // The first two array elements serve as hours and minutes; seconds are set to zero for
            // both the stop and start times.
            ushort[] time = HHMM.HHMMtoArray(_LC4Host.LogStopTimeUtc);
            timersData.LoggingStopHours.Value = time[0];
            timersData.LoggingStopMinutes.Value = time[1];
            timersData.LoggingStopSeconds.Value = 0;

            //Preserve the bits set in the timersData.Trap register already
            //Enable(on) if timers on, Enabled (on) if task timer is enabled, disabled (off) if task timer is disabled
            timersData.Trap.Value = controlData.TrapRegister();

            time = HHMM.HHMMtoArray(_LC4Host.TimerPortOffUtc);  //The "off" time is the time you want the port to turn off
            timersData.PortOffHours.Value = time[0];
            timersData.PortOffMinutes.Value = time[1];

            time = HHMM.HHMMtoArray(_LC4Host.TimerPortOnUtc);
            timersData.PortOnHours.Value = time[0];
            timersData.PortOnMinutes.Value = time[1];

            time = HHMM.HHMMtoArray(_LC4Host.LogStartTimeUtc);
            timersData.startHours.Value = time[0];
            timersData.startMinutes.Value = time[1];
            timersData.startSeconds.Value = 0;

            return timersData;

        }

        /// <summary>
        /// Copies each host interval entry into both the logging and single-logging arrays
        /// (iterations, and length in seconds, each cast to ushort), then zero-fills the remaining
        /// slots up to NumIntervals. Example: 2 entries with NumIntervals 8 fill slots 0-1 and zero
        /// slots 2-7.
        /// </summary>
        private IntervalsTableData UpdateLogIntervals()
        {
            IntervalsTableData logIntervalsTableData = new IntervalsTableData();
            List<GK_LC_Lib.IntervalTableEntry> entries = _LC4Host.LogInterval.IntervalTable;

            int i = 0;
            for (; i < entries.Count; i++)
            {
                logIntervalsTableData.logIt.Value[i] = logIntervalsTableData.singleLogIt.Value[i] = (ushort)entries[i].Iterations;
                logIntervalsTableData.logIntLength.Value[i] = logIntervalsTableData.singleLogIntLength.Value[i] = (ushort)entries[i].IntervalSeconds;
            }
            
            for (; i < IntervalsTableData.NumIntervals; i++)
            {
                logIntervalsTableData.logIt.Value[i] = logIntervalsTableData.singleLogIt.Value[i] = 0;
                logIntervalsTableData.logIntLength.Value[i] = logIntervalsTableData.singleLogIntLength.Value[i] = 0;
            }

            return logIntervalsTableData;
        }

        /// <summary>
        /// Acts only when the device has interval tables on and the host wants a single interval.
        /// It clears that bit and writes it with a three-second pause, before the timers and
        /// interval table are rewritten.
        /// </summary>
        private void HandleSwitchingOffIntervalsTable(ModbusControl1 control1)
        {
            if (control1.Enabled(ModbusControl1.BIT_LOGINTERVALS) && _LC4Host.LogInterval.Type == GK_LC_Lib.LogIntervalType.Single)
            {
                control1.EnableLogIntervals(false);
                _lc4Proxy.WriteModbusControl1(control1);
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// The host's DeviceType string must parse as a DeviceType name, since Enum.Parse throws
        /// otherwise, and must have an entry in DeviceTypeToLC4LoggerType.
        /// </summary>
        public void WriteLoggerType(ModbusControl1 control1)
        {
            _progress += "Starting UpdateModbusControl1" + Environment.NewLine;

            DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), _LC4Host.DeviceType);
            LC4LoggerType desiredType = LC4DeviceTypeInfo.DeviceTypeToLC4LoggerType[deviceType];
            LC4LoggerType currentType = (LC4LoggerType)control1.GetLoggerType();

            if (desiredType != currentType)
            {
                _progress += "Logger type has changed, writing to LC4 and sleeping" + Environment.NewLine;
                ApplicationLog.UseGlobalLogger(MessageLevel.Important, className, "Logger type has changed, writing to LC4 and sleeping");
                control1.SetLoggerType(desiredType);
                _lc4Proxy.WriteModbusControl1(control1);
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Builds the final control word on the passed object and returns it for Upload to write;
        /// nothing is written here. Interval tables are on only for the Table type. The BT and CP
        /// timers are on only when the timer port is enabled and of that type. Sync is always on,
        /// and start and stop follow the host flags.
        /// </summary>
        public ModbusControl1 UpdateModbusControl1(ModbusControl1 control1)
        {
            _progress += "Starting UpdateModbusControl1" + Environment.NewLine;

            DeviceType deviceType = (DeviceType)Enum.Parse(typeof(DeviceType), _LC4Host.DeviceType);
            LC4LoggerType lc4LoggerType = LC4DeviceTypeInfo.DeviceTypeToLC4LoggerType[deviceType];
            control1.SetLoggerType(lc4LoggerType);

            bool enableIntervalTables = _LC4Host.LogInterval.Type == GK_LC_Lib.LogIntervalType.Table;
            control1.EnableLogIntervals(enableIntervalTables);
            control1.EnableBT_Timer(_LC4Host.TimerPortEnable && _LC4Host.TimerPortType == LC4TimerPortType.Bluetooth);
            control1.EnableCP_Timer(_LC4Host.TimerPortEnable && _LC4Host.TimerPortType == LC4TimerPortType.ControlPort);
            control1.EnableSync(true);
            control1.EnableStart(_LC4Host.LogStartTimeEnabled);
            control1.EnableStop(_LC4Host.LogStopTimeEnabled);

            //Control Port and BT have to be off to update any timer related registers, we did all that above
            control1.EnableCP(false);
            control1.EnableBT(false);

            return control1;
        }
    }
}
