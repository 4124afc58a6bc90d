using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;

using Agent.Core.Logging;
using Agent.Core.SensorNetworks;

using GK_LC_Lib.SimplifiedComm;

namespace GK_LC_Lib
{
    /// <summary>
    /// Shared Object to be used to communicate with LC2 with low level calls
    /// </summary>
    public class LC2Proxy : ILCProxy, IDisposable
    {
        private static string className = "LC2Proxy";
        private readonly DeviceType _deviceType;
        private readonly ILC2Transport _transport;

        public static void Init(int wakerTimeoutMS, int cmdTimeoutMS) {
            // setup defaults for library objects that don't get concrete instances created
            // otherwise
            GK_LC_Lib.SimplifiedComm.Waker.TimeoutMS = wakerTimeoutMS;
            GK_LC_Lib.SimplifiedComm.CommandBase.DefaultTimeoutMS = cmdTimeoutMS;
        }

        static readonly Mutex _lockLC2 = new Mutex();
        bool _lc2Locked = false;

        /// <summary>
        /// Constructor/Destructor associated Using Block will prevent communication Confusion
        /// between two LC2Proxys trying to communicate with the same LC2
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="baudRate"></param>
        public LC2Proxy( string connection, uint baudRate ) {
            // The mutex is static, so only one LC2Proxy exists at a time across the process. Each
            // instance must be disposed or every later constructor blocks forever. The mutex is
            // thread-owned, so Dispose must run on the constructing thread.
            _lockLC2.WaitOne(); // Thread - can wait as long as need be, none should execute here without releasing first
            _lc2Locked = true;
            try {
                _transport = LC2Listener.TransportFactory( connection, baudRate );

                _transport.LC2IsAsleep();
                
                try {
                    // Blocks. If the connection is busy, might stall for a few seconds.
                    _transport.VerifyAwake( 15 );
                }
                catch {
                    throw new ApplicationException("USERREMINDER Unable to connect.  COM port or baud rate may be incorrect.");
                }
            } catch {
                // Dispose releases the mutex and the transport even if the factory or wake-up
                // failed. _transport may still be null here.
                Dispose(); // Release the mutex for other threads.
                throw;
            }
        }

        /// <summary>
        /// Constructor/Destructor associated Using Block will prevent communication Confusion
        /// between two LC2Proxys trying to communicate with the same LC2
        /// </summary>
        /// <param name="connection"></param>
        public LC2Proxy(
            DeviceType deviceType,
            string connection,
            uint baudRate,
            string expectedId
        ) {
            _lockLC2.WaitOne(); // Thread - can wait as long as need be, none should execute here without releasing first
            _lc2Locked = true;
            _deviceType = deviceType;

            try {
                _transport = LC2Listener.TransportFactory( connection, baudRate );

                // GetId is called again only to build the message, which costs one more round trip
                // to the logger.
                if ( expectedId != null && expectedId != GetId() ) {
                    throw new ApplicationException("USERREMINDER LC2 has ID '" +
                        GetId() + "', Agent is configured with ID '" + expectedId + "'");
                }

                // get the LC2's device type (LC2x1, LC2x4, LC2x16) and make sure that matches
                // the agent configuration
                CmdStatus status = GetDataLoggerStatus();
                if ( status.Lc2DeviceType != _deviceType ) {
                    throw new ApplicationException("USERREMINDER " +
                        string.Format("Logger type is '{0}', Agent is configured for '{1}'",
                                status.Lc2DeviceType, _deviceType));
                }

            } catch {
                Dispose(); // Release the mutex for other threads.
                throw;
            }
        }

        public void Dispose() {
            Dispose( true );
        }

        protected virtual void Dispose( bool disposing ) {
            if ( disposing ) {
                if ( _transport != null ) {
                    _transport.Dispose();
                }

                // The flag makes a second Dispose a no-op for the mutex, since releasing an
                // unowned Mutex throws.
                if ( _lc2Locked ) {
                    _lc2Locked = false;
                    _lockLC2.ReleaseMutex();
                }
            }
        }

        #region Public Functions

        public uint[] GetFirmwareVersion() {
            CmdSoftwareVersion swVersionCmd = new CmdSoftwareVersion(_transport);
            swVersionCmd.SendAndReceive();
            return swVersionCmd.Version;
        }

        public bool GetLogging() {
            return GetDataLoggerStatus().IsLogging;
        }

        public void SetLogging( bool logging ) {
            if ( logging ) {
                CmdStartLogging cmd = new CmdStartLogging(_transport);
                cmd.SendAndReceive("");
            } else {
                CmdStopLogging cmd = new CmdStopLogging(_transport);
                cmd.SendAndReceive("");
            }
        }

        public void SetStartLoggingTime( string hhmm ) {
            CmdStartLogging cmd = new CmdStartLogging(_transport);
            cmd.SendAndReceive( hhmm );
        }

        public void SetStopLoggingTime( string hhmm ) {
            CmdStopLogging cmd = new CmdStopLogging(_transport);
            cmd.SendAndReceive( hhmm );
        }
        
        public string LogDebugInfo() {
            CmdStatus logger = GetDataLoggerStatus();
            CmdPosition position = new CmdPosition(_transport);
            position.SendAndReceive();

            string gagesString;
            if ( _deviceType == DeviceType.LC2x1 ) {
                CmdGageSingleGet cmd = new CmdGageSingleGet(_transport);
                string gageString = cmd.SendAndReceive();
                gagesString = "Gage: " + gageString;
            } else {
                CmdMultiplexerStatus cmd = new CmdMultiplexerStatus(_transport);
                cmd.SendAndReceive();
                gagesString = "Gages:\r\n" + string.Join("\r\n", cmd.Response);
            }

            return
                LogString("----------- DataLoggerStatus -----------") +
                LogString(string.Format("AreLogIntervalsEnabled: {0}", logger.LogIntervalsEnabled)) +
                LogString(string.Format("IsLoggingEnabled: {0}", logger.IsLogging)) +
                LogString(string.Format("IsMonitoringEnabled: {0}", logger.MonitorModeEnabled)) +
                LogString(string.Format("LogIntervals: {0}", logger.LogIntervalsEnabled)) +
                LogString(string.Format("LoggerModel: {0}", logger.Lc2DeviceType)) +
                LogString("LoggingStartTime: " + logger.LoggingStartTime) +
                LogString("LoggingStopTime: " + logger.LoggingStopTime) +
                LogString(string.Format("OutputPosition: {0}", position.OutputPosition)) +
                LogString(string.Format("ScanInterval: {0}", logger.ScanInterval)) +
                LogString(gagesString);
        }

        string LogString(string msg) {
            ApplicationLog.UseGlobalLogger(new LogEntry(
                MessageLevel.Main_Menu_Items, className, msg
            ));
            return msg + Environment.NewLine;
        }

        public void ResetLC() {
            CmdReset resetCmd = new CmdReset(_transport);
            resetCmd.SendAndReceive();
        }

        public DateTime GetCurrentTime() {
            CmdClock clockCmd = new CmdClock(_transport);
            clockCmd.SendAndReceive();
            return clockCmd.LC2Clock;
        }

        public void SetCurrentTime( DateTime time ) {
            CmdClock clockCmd = new CmdClock(_transport);
            clockCmd.SendAndReceive( time );
            // The logger's clock is read back in the same exchange, and a difference of more than
            // 30 seconds is treated as a failed set rather than ignored.
            if (Math.Abs(time.Subtract(clockCmd.LC2Clock).TotalSeconds) > 30)
                throw new ApplicationException(
                    string.Format("SetCurrentTime: set time '{0}', response time '{1}'",
                        time, clockCmd.LC2Clock));
        }

        public void WriteWrap( bool value ) {
            CmdWrapFormat cmd = new CmdWrapFormat(_transport);
            cmd.SendAndReceive( value );
            if ( cmd.Wrapping != value )
                throw new ApplicationException(
                    string.Format("WriteWrap tried to set WF to '{0}', but command returned '{1}'",
                        value, cmd.Wrapping));
        }

        /// <summary>
        /// Assumes you are connected to the LC2
        /// </summary>
        /// <param name="Max16000"></param>
        public void SetMaxReadings(bool Max16000) {
            CmdReadingsMax cmd = new CmdReadingsMax(_transport);
            cmd.SendAndReceive( Max16000 );
        }

        public UInt32 GetTrapCount() {
            CmdTrapCount cmd = new CmdTrapCount(_transport);
            cmd.SendAndReceive(false);
            return cmd.Traps;
        }

        public void ClearTrapCount() {
            CmdTrapCount cmd = new CmdTrapCount(_transport);
            cmd.SendAndReceive(true);
        }

        public void ResetMemPointers() {
            //Reset both memory and memory2 counters
            CmdResetMemory command = new CmdResetMemory(_transport);
            command.SendAndReceive();

            // The logger is marked awake between the two resets, so the second command is sent
            // without another wake sequence.
            _transport.LC2IsAwake();

            CmdResetMemoryConfirm confirmCommand = new CmdResetMemoryConfirm(_transport);
            confirmCommand.SendAndReceive();
        }

        /// <summary>
        /// Return the number of arrays not yet read, starting at startArray.
        /// </summary>
        /// <param name="startArray"></param>
        /// <returns></returns>
        public uint GetUnreadArraysCount(uint startArray) {
            CmdPosition positionCmd = new CmdPosition(_transport);
            positionCmd.SendAndReceive();
            return AvailableArraysCount(startArray, (int)positionCmd.OutputPosition);
        }

        public IEnumerable<ILCArrayData> GetArrays(
            uint startArray,
            uint arrayCount,
            uint maxArrays,
            bool hasId,
            DateFormat.Type dateFormat,
            TimeFormat.Type timeFormat
        ) {
            return CollectArrays(startArray, arrayCount, maxArrays, hasId, dateFormat, timeFormat);
        }


        /// <summary>
        /// Return a single Array, so we can figure out the reading and battery voltage.
        /// </summary>
        public ILCArrayData TakeXReading() {
            CmdXReading readingCmd = new CmdXReading(_transport, _deviceType);
            readingCmd.SendAndReceive();
            // A non-blank logger ID tells the parser the reading carries an ID field. That costs
            // an extra ID query, plus date and time format queries, on every reading.
            bool hasId = !string.IsNullOrWhiteSpace(GetId());

            return new LC2ArrayData(
                readingCmd.Reading, GetDateFormat(),
                GetTimeFormat(), hasId, NumSensors(_deviceType));
        }


        public void SetId(string id) {
            CmdId cmd = new CmdId(_transport);
            cmd.SendAndReceive( id );
        }

        /// <summary>
        /// Queries LC2 for its Id string.
        /// </summary>
        /// <returns> The Id command response </returns>
        public string GetId() {
            CmdId cmd = new CmdId(_transport);
            cmd.SendAndReceive();
            return cmd.Id;
        }

        public ILC2Transport GetTransport() {
            return _transport;
        }

        /// <summary>
        /// Read whether or not memory wrapping is enabled.
        /// </summary>
        /// <returns>true if memory wrapping is enabled</returns>
        public bool IsMemoryWrappingEnabled() {
            CmdWrapFormat cmd = new CmdWrapFormat(_transport);
            cmd.SendAndReceive();
            return cmd.Wrapping;
        }


        //THE FOLLOWING FUNCTION SHOULD ONLY BE CALLED DURING LOGGER CONFIGURATION:
        //LOGGER WILL NOT BE ABLE TO RESPOND TO ANY SENSOR PRESENCE CHECK!
        public void SetBaudRate(uint baudRate) {
            // Any rate other than 9600 selects 115200.
            string command = ((baudRate == 9600) ? "BR9" : "BR115");

            _transport.VerifyAwake();
            _transport.Send(string.Concat(command, "\r"));
            // After a baud change the logger is marked asleep, so the next command wakes it again,
            // presumably at the new rate.
            _transport.LC2IsAsleep();
        }

        public GK_LC_Lib.SimplifiedComm.CmdStatus GetDataLoggerStatus() {
            CmdStatus cmd = new CmdStatus(_transport);
            cmd.SendAndReceive();
            return cmd;
        }

        public CmdGageSingleGet GetSingleChannelGage() {
            CmdGageSingleGet cmd = new CmdGageSingleGet(_transport);
            cmd.SendAndReceive();
            return cmd;
        }

        public CmdMultiplexerStatus GetMultiplexerStatus() {
            CmdMultiplexerStatus cmd = new CmdMultiplexerStatus(_transport);
            cmd.SendAndReceive();
            return cmd;
        }

        /// <summary>
        /// Queries LC2 for its time format.
        /// </summary>
        /// <returns>The time format status</returns>
        public TimeFormat.Type GetTimeFormat() {
            CmdTimeFormat cmd = new CmdTimeFormat(_transport);
            cmd.SendAndReceive();
            return cmd.Format;
        }

        /// <summary>
        /// Sets the time format on the LC2.
        /// </summary>
        /// <param name="timeFormat">The format of time</param>
        /// <returns>The time format status</returns>
        public TimeFormat.Type SetTimeFormat(TimeFormat.Type timeFormat) {
            CmdTimeFormat cmd = new CmdTimeFormat(_transport);
            cmd.SendAndReceive( timeFormat );
            return cmd.Format;
        }

        /// <summary>
        /// Queries LC2 for its date format.
        /// </summary>
        /// <returns>The date format status</returns>
        public DateFormat.Type GetDateFormat() {
            CmdDateFormat cmd = new CmdDateFormat(_transport);
            cmd.SendAndReceive(); 
            return cmd.Format;
        }

        /// <summary>
        /// Sets the date format on the LC2.
        /// </summary>
        /// <param name="format">The format of the date</param>
        /// <returns>The date format status</returns>
        public DateFormat.Type SetDateFormat(DateFormat.Type format) {
            CmdDateFormat cmd = new CmdDateFormat(_transport);
            cmd.SendAndReceive( format ); 
            return cmd.Format;
        }

        /// <summary>
        /// Enables monitor mode on the LC2.
        /// </summary>
        public void MonitorModeEnable() {
            CmdMonitorEnable cmd = new CmdMonitorEnable(_transport);
            cmd.SendAndReceive();
        }

        /// <summary>
        /// Disables monitor mode on the LC2.
        /// </summary>
        public void MonitorModeDisable() {
            CmdMonitorDisable cmd = new CmdMonitorDisable(_transport);
            cmd.SendAndReceive();
        }

        /// <summary>
        /// Return the maximum number of readings the logger can hold.
        /// </summary>
        /// <returns>The maximum number of readings</returns>
        public uint GetMaxReadings() {
            // For the x4 and x16 the capacity is fixed. Only the LC2x1 queries the logger, since
            // its maximum can be switched by SetMaxReadings.
            switch (_deviceType) {
                case DeviceType.LC2x4: {
                    return 10666;
                }

                case DeviceType.LC2x16: {
                    return 3555;
                }

                case DeviceType.LC2x1: {
                    CmdReadingsMax cmd = new CmdReadingsMax(_transport);
                    cmd.SendAndReceive();
                    return cmd.ReadingsMaximum;
                }

                default: {
                    throw new ApplicationException(
                        string.Format("LC2Proxy MaxArrays: unknown device type '{0}'", _deviceType)
                    );
                }
            }
        }

        /// <summary>
        /// Read battery voltage.
        /// </summary>
        public double? GetMainVoltage() {
            float? volts = TakeXReading().GetBatteryVoltage();

            return volts == null ? null : new double?((double)volts);
        }

        /// <summary>
        /// Read lithium cell voltage.
        /// </summary>
        public double? GetLithiumVoltage() {
            if ( _deviceType == DeviceType.LC2x1 ) {
                return GetLithiumVoltageLC2x1();
            } else {
                CmdVoltageMultiChannel cmd = new CmdVoltageMultiChannel(_transport);
                cmd.SendAndReceive( CmdVoltageMultiChannel.BatteryType.VCoin );
                return cmd.Voltage;
            }
        }

        /// <summary>
        /// Return the number of sensors the device supports.
        /// </summary>
        public static ushort NumSensors( DeviceType deviceType ) {
            switch ( deviceType ) {
            case DeviceType.LC2x1:  return 1;  // 1 sensor
            case DeviceType.LC2x4:  return 4;  // 4 sensors
            case DeviceType.LC2x16: return 16; // 16 sensors
            default:
                throw new ApplicationException(
                    string.Format("LC2Proxy NumSensors: unknown device type '{0}'", deviceType));
            }
        }

        /// Return value constrained to the interval accepted by the logger.
        public static uint ValidScanInterval(
            DeviceType deviceType,
            uint       interval
        ) {
            IDeviceTypeInfo typeInfo = LC2DeviceTypeInfo.LC2DeviceTypeToTypeInfo[deviceType];
            // The value is clamped into [MinScanSeconds, MaxScanSeconds] using long arithmetic, so
            // a uint near its maximum compares correctly. An unknown device type throws
            // KeyNotFoundException from the dictionary.
            interval = (uint)Math.Min((long)interval, (long)typeInfo.MaxScanSeconds);
            return (uint)Math.Max((long)interval, (long)typeInfo.MinScanSeconds);
        }

        /// <summary>
        /// Query LC2 to determine if TCmd() is required.
        /// </summary>
        /// <returns></returns>
        public bool SupportsTCmd() {
            return
                _deviceType == DeviceType.LC2x1
                ? CheckVersion(5, 8) // TCmd() started for the LC2x1 with firmware version 5.8
                : CheckVersion(3, 7); // and for the x4/x16 with version 3.7
        }

        private bool CheckVersion(uint requiredMajorVersion, uint requiredMinorVersion) {
            GetVersionIfNecessary();
            // The comparison is major first, then minor. For example, 5.10 satisfies 5.8 and 6.0
            // satisfies 5.8.
            return
                major_version > requiredMajorVersion ||
                major_version == requiredMajorVersion &&
                    minor_version >= requiredMinorVersion;
        }

        private uint? major_version = null;
        private uint? minor_version = null;

        /// <summary>
        /// The firmware version is fetched once per proxy and cached. It assumes the reply has at
        /// least two elements.
        /// </summary>
        private void GetVersionIfNecessary() {
            if (major_version == null) {
                uint[] version = GetFirmwareVersion();
                major_version = version[0];
                minor_version = version[1];
            }
        }

        #region LC2 Configuration Functions

        #region Single Sensor

        public CmdGageSingleSet UploadSensorSingle(LC2SensorConfig config) {
            // Send Static/Dynamic
            CmdLinearOrPoly cmdLinearOrPoly = new CmdLinearOrPoly(_transport);
            cmdLinearOrPoly.SendAndReceive( config.Linear );

            CmdGageSingleSet cmd = new CmdGageSingleSet(_transport);
            if ( config.Linear ) {
                cmd.SendAndReceive(
                    config.GageType,
                    config.LinearZero,
                    config.LinearFactor,
                    config.LinearOffset);
            } else {
                cmd.SendAndReceive(
                    config.GageType,
                    config.PolyA,
                    config.PolyB,
                    config.PolyC);
            }

            return cmd;
        }

        #endregion Single Sensor

        #region Multiple Sensor

        public void SetSensorMultiple(LC2SensorConfig config) {
            CmdGageMultipleSet cmd = new CmdGageMultipleSet(_transport);

            if ( config.Linear ) {
                cmd.SendAndReceive(
                    config.ChannelNumber,
                    config.Linear,
                    config.GageType,
                    config.LinearZero,
                    config.LinearFactor,
                    config.LinearOffset);
            } else {
                cmd.SendAndReceive(
                    config.ChannelNumber,
                    config.Linear,
                    config.GageType,
                    config.PolyA,
                    config.PolyB,
                    config.PolyC);
            }
        }
        #endregion Multiple Sensor

        #region Thermistor Single/Multiple

        public string SetThermistorSingle(int type) {
            CmdThermistorSingle cmd = new CmdThermistorSingle(_transport);
            cmd.SendAndReceive( type );
            return cmd.ThermistorName;
        }

        public void SetThermistorMultiple(int channel, int type) {
            CmdThermistorMultiple cmd = new CmdThermistorMultiple(_transport);
            cmd.SendAndReceive( channel, type );
        }

        #endregion Thermistor Single/Multiple

        #endregion LC2 Configuration Functions

        /// Read logging interval from LC2.
        /// Returns the interval in seconds
        public UInt32 GetScanInterval() {
            CmdScanInterval cmd = new CmdScanInterval(_transport);
            cmd.SendAndReceive();
            return cmd.ScanInterval;
        }

        /// Set logging interval on LC2.
        /// Returns the interval on the logger.
        public UInt32 SetScanInterval(UInt32 interval) {
            CmdScanInterval cmd = new CmdScanInterval(_transport);
            cmd.SendAndReceive( interval );
            return cmd.ScanInterval;
        }

        /// <summary>
        /// Log intervals
        /// </summary>
        public CmdLogIntervalsDisplay GetLogarithmicIntervals() {
            CmdLogIntervalsDisplay cmd = new CmdLogIntervalsDisplay(_transport);
            cmd.SendAndReceive();
            return cmd;
        }

        public void SetLogarithmicIntervals(List<IntervalTableEntry> intervals)
        {
            // The logger command allows setting only a single entry at a
            // time, so we have to iterate through our table.
            CmdLogIntervalsSet cmd = new CmdLogIntervalsSet(_transport);
            for (int i = 0; i < intervals.Count; i++) {
                IntervalTableEntry entry = intervals[i];
                // Table entries are 1-based on the logger, so list index 0 goes to entry 1.
                cmd.SendAndReceive( i + 1, entry.IntervalSeconds, entry.Iterations );
            }
        }

        /// <summary>Call when enabling the table</summary>
        public void EnableLogTable() {
            CmdIntervalsEnable cmd = new CmdIntervalsEnable(_transport);
            cmd.SendAndReceive( true );
        }

        /// <summary>Call when disabling the table</summary>
        public void DisableLogTable() {
            CmdIntervalsEnable cmd = new CmdIntervalsEnable(_transport);
            cmd.SendAndReceive( false );
        }

        #endregion Public Functions

        #region Convenience Functions

        /// Read the lithium voltage of an LC2x1.
        private double? GetLithiumVoltageLC2x1() {
            CmdGageSingleGet getCommand = new CmdGageSingleGet(_transport);
            getCommand.SendAndReceive();

            CmdGageSingleSet setCommand = new CmdGageSingleSet(_transport);

            double? voltage;
            try {
                // for lithium battery, params are gage type 95 and B = 1
                setCommand.SendAndReceive(95, 0.0, 1.0, 0.0);

                float? reading = TakeXReading().GetReading(0);
                voltage = reading == null ? null : (double?)reading;

            } finally {
                // This runs in finally so the channel's original gage type and coefficients go
                // back even when the reading throws. Otherwise the channel would stay set up as a
                // lithium cell.
                setCommand.SendAndReceive(
                    getCommand.GageType,
                    getCommand.FirstValue(),
                    getCommand.SecondValue(),
                    getCommand.ThirdValue() );
            }

            return voltage;
        }

        /// <summary>
        /// Return the number of requestable arrays available in the logger.
        /// </summary>
        /// <param name="outputArray">array index that response to 'obtain position' command</param>
        /// <remarks>
        /// In serial interface mode: If PO response is 135, then for an LC2x4 there are 57
        /// arrays available.
        /// In detached mode: If PO response is 65, then for an LC2x4 there are 1706 arrays
        /// available.
        /// </remarks>
        private UInt32 AvailableArraysCount(UInt32 startArray, int outputArray) {
            // When the output position is at or past the start, the unread count is the plain
            // difference. Otherwise memory has wrapped, so count from the start to the end of
            // memory and then on from slot 1. For example, an LC2x4 (max 10666) with startArray
            // 10600 and output 70 gives 10666 + 1 - 10600 + 69 = 136.
            return outputArray >= startArray
                ? (UInt32)(outputArray - startArray)
                : GetMaxReadings() + 1 - startArray + (UInt32)(outputArray - 1);
        }

        /// <summary>
        /// Collects arrays reading starting at logger's output arrayIndex.
        /// </summary>
        /// <param name="maxArrays">memory pointer read from logger</param>
        /// <param name="startArray">position to read from in non-wrapped memory</param>
        /// <param name="arrayCount">number of reading to read back</param>
        private IEnumerable<ILCArrayData> CollectArrays(
            uint startArray,
            uint arrayCount,
            uint maxArrays,
            bool hasId,
            DateFormat.Type dateFormat,
            TimeFormat.Type timeFormat
        ) {
            CmdPosition positionCmd = new CmdPosition(_transport);
            positionCmd.SendAndReceive();

            // if outputPosition is 0 nothing in logger, so nothing to return
            int outputPosition = (int)positionCmd.OutputPosition;
            if (outputPosition == 0) {
                ApplicationLog.UseGlobalLogger(MessageLevel.Main_Menu_Items,
                    className, "CollectArrays: outputPosition is zero, returning null");
                // The caller gets null here, not an empty sequence, so callers must check for it.
                return null;
            }

            arrayCount = Math.Min(AvailableArraysCount(startArray, outputPosition), arrayCount);

            // earliest index, inclusive
            UInt32 lowIndex = startArray;

            // latest index, inclusive
            UInt32 highIndex = startArray + arrayCount - 1;

            List<LC2ArrayData> arrays = new List<LC2ArrayData>((int)arrayCount);

            // index of last valid array in the unwrapped portion of logger memory
            UInt32 lastUnwrappedIndex = Math.Min(maxArrays, highIndex);

            // read all the arrays from lowIndex .. lastUnwrappedIndex, or the end of the
            // range, whichever comes first
            ReadBlockOfArrays(lowIndex, lastUnwrappedIndex - lowIndex + 1,
                arrays, hasId, dateFormat, timeFormat);
            if ( lastUnwrappedIndex < highIndex ) {
                // The response wrapped around, and we have an array index greater than
                // 'maxArrays'. Read the wrapped around part of the response
                ReadBlockOfArrays(1, highIndex - lastUnwrappedIndex,
                    arrays, hasId, dateFormat, timeFormat);
            }

            return arrays;
        }

        private void ReadBlockOfArrays(
            UInt32 startArray,
            UInt32 count,
            List<LC2ArrayData> arrays,
            bool hasId,
            DateFormat.Type dateFormat,
            TimeFormat.Type timeFormat
        ) {
            if (count == 0)
                return;

            ushort numberOfSensors = NumSensors( _deviceType );

            CmdPosition positionCmd = new CmdPosition(_transport);
            positionCmd.SendAndReceive(startArray);
            // A user position of 0 after seeking means the logger no longer has the requested
            // array. The pointer is reset to 1 and the block is skipped, so fewer arrays than
            // requested come back.
            if (positionCmd.UserPosition == 0) {
                // situation occurs if logger stops between calls to the LC2 for
                // subsequent blocks if MAX option is disabled
                startArray = 1;
                positionCmd.SendAndReceive(startArray);
                return;
            }

            // Array numbers are truncated to 16 bits and increment once per returned array. This
            // relies on the block not wrapping past maxArrays, which the caller splits out.
            ushort arrayNumber = (UInt16)startArray;

            CmdDisplayArrays cmd = new CmdDisplayArrays(_transport);
            cmd.SendAndReceive( count );
            foreach ( string rawReading in cmd.Arrays ) {
                arrays.Add( new LC2ArrayData(
                    rawReading, dateFormat, timeFormat, hasId,
                    numberOfSensors, arrayNumber++));
            }

            return;
        }

        #endregion Convenience Functions
    }

    public class LC2SensorConfig {
        #region Static Constructor

        public static LC2SensorConfig GetNewLinearConfig(int channel,
            int gageType,
            int R1R0Factor) {
            LC2SensorConfig newConfig = new LC2SensorConfig(channel, gageType);
            // A linear config starts with zero 0, the given factor and offset 0.
            newConfig.SetLinear(0, R1R0Factor, 0);
            return newConfig;
        }

        public static LC2SensorConfig GetNewPolyConfig(int channel, int gageType) {
            LC2SensorConfig newConfig = new LC2SensorConfig(channel, gageType);
            // A new poly config uses A=0, B=1000, C=0.
            newConfig.SetPoly(0d, 1000d, 0);
            return newConfig;
        }

        #endregion


        public LC2SensorConfig(int channel, int gageType) {
            this.ChannelNumber = channel;
            this.GageType = gageType;
        }

        #region Static or Dynamic (i.e Linear or Poly)

        public int ChannelNumber { get; set; }
        public bool Linear { get; set; }

        public int GageType { get; set; }

        #region Poly values
        /// Polynomial coeff A
        public double PolyA { get; set; }
        /// Polynomial coeff B
        public double PolyB { get; set; }
        /// Polynomial coeff C
        public double PolyC { get; set; }
        #endregion

        #region Linear values
        /// Linear zero reading
        public double LinearZero { get; set; }
        /// Linear gage factor
        public double LinearFactor { get; set; }
        /// Linear offset
        public double LinearOffset { get; set; }
        #endregion

        public void SetLinear(double zero, double factor, double offset) {
            Linear = true;
            LinearZero = zero;
            LinearFactor = factor;
            LinearOffset = offset;
        }

        public void SetPoly(double A, double B, double C) {
            Linear = false;
            PolyA = A;
            PolyB = B;
            PolyC = C;
        }
        #endregion
    }
}
