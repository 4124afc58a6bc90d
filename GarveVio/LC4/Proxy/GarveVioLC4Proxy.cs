using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Modbus;
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using GarveVio.LC4.Proxy.DataFieldTypes;
using GarveVio.LC4.Proxy.Messages;
using GarveVio.LC4.Proxy.StorageClasses;
using GarveVio.LC4.Proxy.Transport;

namespace GarveVio.LC4.Proxy
{
    /// <summary>
    /// Implementation of ILCProxy for LC4.
    /// </summary>
    public class GarveVioLC4Proxy : ILCProxy, IDisposable
    {
        private const string ClassName = "GarveVio.LC4.Proxy.GarveVioLC4Proxy";

        private const ushort CTRL_REGS_PAGE = 7;

        /// <summary>
        /// Information specific to arrays given an LC4 configuration.
        /// </summary>
        public class ArrayInfo
        {
            /// <summary>
            /// Max number of arrays that can be stored given the configuration.
            /// </summary>
            public int MaxArrays;

            /// <summary>
            /// Number of bytes in an array.
            /// </summary>
            public int NumberOfBytes;
        };

        /// <summary>
        /// Number of seconds between scans in Snapshot mode given LC4 configuration.
        /// </summary>
        public static Dictionary<LC4LoggerType, int> ScanSeconds = new Dictionary<LC4LoggerType, int>
        {
            { LC4LoggerType.LC4_VW4_TH4, 10 },
            { LC4LoggerType.LC4_VW16_TH16, 30 },
            { LC4LoggerType.LC4_VW1_TH1, 5 },
            { LC4LoggerType.LC4_TH8, 5 },
            { LC4LoggerType.LC4_VW32, 60 },
            { LC4LoggerType.LC4_TH32, 12 },
            { LC4LoggerType.LC4_VW8, 15 },
            { LC4LoggerType.LC4_VW8_TH8, 15 },
            { LC4LoggerType.LC4_VW16, 30},
            { LC4LoggerType.LC4_TH16, 6 },
        };

        /// <summary>
        /// Number of vibrating wire sensors supported given LC4 configuration.
        /// </summary>
        public static Dictionary<LC4LoggerType, int> NumSensors = new Dictionary<LC4LoggerType, int>
        {
            { LC4LoggerType.LC4_VW4_TH4, 4 },
            { LC4LoggerType.LC4_VW16_TH16, 16 },
            { LC4LoggerType.LC4_VW1_TH1, 1 },
            { LC4LoggerType.LC4_TH8, 0 },
            { LC4LoggerType.LC4_VW32, 32 },
            { LC4LoggerType.LC4_TH32, 0 },
            { LC4LoggerType.LC4_VW8, 8 },
            { LC4LoggerType.LC4_VW8_TH8, 8 },
            { LC4LoggerType.LC4_VW16, 16},
            { LC4LoggerType.LC4_TH16, 0 },
        };

        /// <summary>
        /// Number of thermistors supported given LC4 configuration.
        /// </summary>
        public static Dictionary<LC4LoggerType, int> NumThermistors = new Dictionary<LC4LoggerType, int>
        {
            { LC4LoggerType.LC4_VW4_TH4, 4 },
            { LC4LoggerType.LC4_VW16_TH16, 16 },
            { LC4LoggerType.LC4_VW1_TH1, 1 },
            { LC4LoggerType.LC4_TH8, 8 },
            { LC4LoggerType.LC4_VW32, 0 },
            { LC4LoggerType.LC4_TH32, 32 },
            { LC4LoggerType.LC4_VW8, 0 },
            { LC4LoggerType.LC4_VW8_TH8, 8 },
            { LC4LoggerType.LC4_VW16, 0 },
            { LC4LoggerType.LC4_TH16, 16 },
        };

        /// <summary>
        /// Array info depending on LC4 configuration.
        /// </summary>
        public static Dictionary<LC4LoggerType, ArrayInfo> ArrayInfoByType = new Dictionary<LC4LoggerType, ArrayInfo>
        {
            { LC4LoggerType.LC4_VW4_TH4,
                new ArrayInfo {MaxArrays = 14500, NumberOfBytes = 36} },
            { LC4LoggerType.LC4_VW16_TH16,
                new ArrayInfo {MaxArrays = 4830, NumberOfBytes = 108} },
            { LC4LoggerType.LC4_VW1_TH1,
                new ArrayInfo {MaxArrays = 29000, NumberOfBytes = 18} },
            { LC4LoggerType.LC4_TH8,
                new ArrayInfo {MaxArrays = 18640, NumberOfBytes = 28} },
            { LC4LoggerType.LC4_VW32,
                new ArrayInfo {MaxArrays = 3720, NumberOfBytes = 140} },
            { LC4LoggerType.LC4_TH32,
                new ArrayInfo {MaxArrays = 6870, NumberOfBytes = 76} },
            { LC4LoggerType.LC4_VW8,
                new ArrayInfo {MaxArrays = 11860, NumberOfBytes = 44} },
            { LC4LoggerType.LC4_VW8_TH8,
                new ArrayInfo {MaxArrays = 8700, NumberOfBytes = 60} },
            { LC4LoggerType.LC4_VW16,
                new ArrayInfo {MaxArrays = 6870, NumberOfBytes = 76} },
            { LC4LoggerType.LC4_TH16,
                new ArrayInfo {MaxArrays = 11860, NumberOfBytes = 44} }
        };

        /// <summary>
        /// Constructor. Clients will typically use ILC.CreateProxy() instead
        /// of this constructor.
        /// </summary>
        /// <param name="hostInfo">Identifying info for the LC4.</param>
        /// <param name="portName">Serial port on Agent machine</param>
        /// <param name="testing">If true, we're testing Agent and LC4 is not connected,
        /// so don't check serial port connection.</param>
        /// <param name="expectedId">The expected ID for this LC4.</param>
        public GarveVioLC4Proxy(ISensorHostInfo hostInfo, string portName, bool testing, Guid expectedId)
        {
            try
            {
                _hostInfo = hostInfo;
                _portName = portName;
                // The serial number read also acts as the connection check. Test mode skips it,
                // and an empty Guid skips the ID check.
                if (!testing)
                    CheckSerialNumber(hostInfo.SerialNumber);
                if (expectedId != Guid.Empty)
                    CheckId(expectedId);
            }
            catch
            {
                // The caller can't dispose this when there's an exception.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Interface IDisposeable.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Our destructor.
        /// </summary>
        /// <param name="disposing">Dispose field objects?</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _transport != null)
            {
                // The field is cleared before the transport is disposed, so a second Dispose call
                // does nothing.
                var tmp = _transport;
                _transport = null;
                tmp.Dispose();
            }
        }

        /// <summary>
        /// Read LC4 serial number and check it. This also verifies LC4 is connected
        /// properly, since an exception is thrown if it can't be read.
        /// </summary>
        /// <param name="expectedSerialNumber"></param>
        private void CheckSerialNumber(string expectedSerialNumber)
        {
            // address of serial number
            uint serialNumber = Read32bitArray((ushort)LC4_ControlRegisters.SerialNumberMSW, 1)[0];

            // uint.Parse throws if the configured serial number is not a plain unsigned integer.
            if (serialNumber != uint.Parse(expectedSerialNumber))
            {
                throw new ApplicationException(string.Format("{0}LC4 serial number '{1}' ", "USERREMINDER ", serialNumber) +
                    string.Format("does not match configured serial number '{0}'", expectedSerialNumber));
            }
        }

        /// <summary>
        /// Read the ID from the LC4 and check if it matches the expected one.
        /// </summary>
        /// <param name="expectedId">Expected ID.</param>
        private void CheckId(Guid expectedId)
        {
            if (expectedId != GetId())
            {
                throw new ApplicationException(string.Format("{0}LC4 has ID {1}, Agent host expected ID {2}", "USERREMINDER ", GetId(), expectedId));
            }
        }

        /// <summary>
        /// Read all the common control registers that are the same for all LC4 types. Contains
        /// useful information about the LC4.
        /// </summary>
        /// <param name="refreshIfOld">True to only get new data if we don't  have it</param>
        /// <returns>Common control register data</returns>
        public LC4ControlRegData GetCommonData(bool refreshIfOld = false)
        {
            // When refreshIfOld is set, data older than 15 seconds is reread. Otherwise any cached
            // copy is returned, however old.
            bool needRefresh = refreshIfOld && commonDataLastReadUtc < DateTime.UtcNow.AddSeconds(-15);
            if (_commonData != null && !needRefresh)
                return _commonData;

            // Control registers are only addressed correctly while page 7 is selected, so every
            // control access sets the page first.
            SetLC4_Page(CTRL_REGS_PAGE);
            _commonData = new LC4ControlRegData();
            var cmdQuery = new CommonDataQuery(NODE, (ushort)LC4_ControlRegisters.LC4_Control, _commonData.RegisterLength());
            var cmdReply = new CommonDataResponse(_commonData);
            _transport.SendAndReceive(cmdQuery, cmdReply, TRIES, RETRY_MS);
            commonDataLastReadUtc = DateTime.UtcNow;

            return _commonData;
        }

        /// <summary>
        /// Clear cached common register data.
        /// </summary>
        internal void ClearCommonData()
        {
            _commonData = null;
        }

        /// <summary>
        /// Get Hardware version number.
        /// </summary>
        /// <returns>Hardware version number.</returns>
        public ushort GetHardwareVersion()
        {
            return GetCommonData().HardwareVersion;
        }

        /// <summary>
        /// Get ID string.
        /// </summary>
        /// <returns>ID string.</returns>
        public Guid GetId()
        {
            var id = new LC4IdDataField();
            var data = new LC4_16BitArray(id);
            ReadConfigData((ushort)LC4_ControlRegisters.LoggerID, data);
            return id.GetId();
        }

        /// <summary>
        /// Set the ID.
        /// </summary>
        /// <param name="id">Identifying Guid.</param>
        public void SetID(Guid id)
        {
            var idData = new LC4IdDataField();
            idData.SetId(id);
            var data = new LC4_16BitArray(idData);
            WriteConfigData("ID", data, (ushort)LC4_ControlRegisters.LoggerID);
        }

        /// <summary>
        /// Get firmware version.
        /// </summary>
        /// <returns>firmware version as major,minor,0.</returns>
        public uint[] GetFirmwareVersion()
        {
            uint intVersion = GetCommonData().FirmwareVersion;
            // The high byte is the major version and the low byte is the minor. For example,
            // 0x0203 gives 2,3,0.
            return new uint[] { (intVersion >> 8), (intVersion % 256), 0 };
        }

        #region LoggingMode

        /// <summary>
        /// Get logging enabled state.
        /// </summary>
        /// <returns>True if logging enabled, false if snapshot enabled</returns>
        public bool GetLogging()
        {
            // Snapshot/logging bit
            return ReadModbusControl1().Enabled(ModbusControl1.BIT_LOGGING);
        }

        /// <summary>
        /// Make logging enabled or snapshot enabled.
        /// </summary>
        /// <param name="logging">true for logging, false for snapshot</param>
        public void SetLogging(bool logging)
        {
            var modeBits = ReadModbusControl1();
            modeBits.EnableLogging(logging);
            WriteModbusControl1(modeBits);
        }

        /// <summary>
        /// Get LC4 type
        /// </summary>
        /// <returns>LC4LoggerType</returns>
        public LC4LoggerType GetLoggerType()
        {
            return (LC4LoggerType) ReadModbusControl1().GetLoggerType();
        }

        /// <summary>
        /// Tell LC4 to reset.
        /// </summary>
        public void ResetLC()
        {
            var modeBits = ReadModbusControl2();
            modeBits.Reboot();
            WriteModbusControl2(modeBits);
            // The LC4 needs time to reboot, so this call blocks for 5 seconds.
            Thread.Sleep(5000);
        }

        #endregion

        #region Time

        /// <summary>
        /// Get the time from the LC4.
        /// </summary>
        /// <returns>Time in UTC</returns>
        public DateTime GetCurrentTime()
        {
            // Tell the LC4 to read its RTC first, then read the actual time
            SetLC4_Page(CTRL_REGS_PAGE);

            var modeBits = ReadModbusControl1();
            modeBits.GetRTC();
            WriteModbusControl1(modeBits);
            // The LC4 needs time to copy its RTC into the time registers before they are read.
            Thread.Sleep(RETRY_MS);

            // Read the 6 registers for date and time
            var cmdQuery = new CommonDataQuery(NODE, (ushort)LC4_ControlRegisters.RtcCurrentTimeYear, (ushort)LC4CurrentDateTimeField.RegisterCount);
            var cmdReply = new CommonDataResponse(new LC4CurrentDateTimeField());
            Transport.SendAndReceive(cmdQuery, cmdReply, TRIES, RETRY_MS);

            // Extract the Date and Time
            var time = (LC4CurrentDateTimeField)cmdReply.Data;
            return time.DateAndTime;
        }

        /// <summary>
        /// Set the time into the LC4.
        /// </summary>
        /// <param name="time">Date and Time in UTC</param>
        public void SetCurrentTime(DateTime time)
        {
            var t = new LC4CurrentDateTimeField {DateAndTime = time};
            // The time registers are written first and the RTC load is triggered afterwards.
            // Reversing these steps would load stale values into the clock.
            Transport.WriteBlock(NODE, (ushort)LC4_ControlRegisters.RtcCurrentTimeYear, t.ByteData, TRIES, RETRY_MS);

            // Tell the LC4 to set its RTC from the current time
            var modeBits = ReadModbusControl1();
            modeBits.SetRTC();
            WriteModbusControl1(modeBits);
            Thread.Sleep(RETRY_MS);
        }
        #endregion

        #region memory

        /// <summary>
        /// In logging mode, set whether arrays are saved to the end of memory, then
        /// start at the beginning (true), or if logging stops when memory is full (false).
        /// </summary>
        /// <param name="value">Set true for ring buffer</param>
        public void WriteWrap(bool value)
        {
            var modeBits = ReadModbusControl2();
            modeBits.EnableWrap(value);
            WriteModbusControl2(modeBits);
        }

        /// <summary>
        /// Set the next array to write or read to the beginning of memory.
        /// After LC4 (snapshot, logging, or TakeXReading()), next array written
        /// will be array 1. After ReadArray or TakeXReading() in -r mode, next
        /// array read will be 1.
        /// </summary>
        public void ResetMemPointers()
        {
            var modeBits = ReadModbusControl2();
            modeBits.ResetMemPointers();
            WriteModbusControl2(modeBits);
        }

        /// <summary>
        /// How many unread arrays are available? The next array number LC4 will
        /// write is in LC4 control registers which are read to figure this out.
        /// We use the startArray to figure out this value, which is either the
        /// next array we read, or array 1 if ResetMemPointers() had been called.
        /// </summary>
        /// <param name="startArray">The LC4 starts writing arrays at this number.</param>
        /// <returns>number of unread arrays</returns>
        public uint GetUnreadArraysCount(uint startArray)
        {
            // The cache is dropped first so OutputPosition is read fresh from the logger rather
            // than from an earlier snapshot.
            ClearCommonData();
            LC4ControlRegData reg = GetCommonData(true);
            ushort outputPosition = reg.OutputPosition;
            if (outputPosition >= startArray)
            {
                // OutputPosition is the next array the LC4 will write, so arrays startArray
                // through OutputPosition - 1 are unread; equal values give zero.
                return outputPosition - startArray;
            }

            var modbusControl1 = reg.GetModbusControl1();
            // Memory has wrapped: count from startArray up to the last slot (MaxArrays), then from
            // array 1 up to outputPosition - 1. Example with MaxArrays 14500, startArray 14490,
            // outputPosition 11: (14501 - 14490) + 10 = 21 unread arrays.
            return ((uint)ArrayInfoByType[(LC4LoggerType)modbusControl1.GetLoggerType()].MaxArrays + 1) - startArray + (outputPosition - 1u);
        }

        /// <summary>
        /// Get a range of arrays. If the range runs past the end of memory, the remaining
        /// arrays are read from the beginning of memory, a condition that could occur when
        /// the LC4 buffer wraps around.
        /// 
        /// It's possible the LC4 will overwrite the specified range, and there's no way of knowing
        /// that this wasn't our intention, we assume we're the only one reading the LC4.
        /// </summary>
        /// <param name="startArray">First array number to return</param>
        /// <param name="arrayCount">Number of arrays to return</param>
        /// <returns>Arrays read</returns>
        public IEnumerable<ILCArrayData> GetArrays(uint startArray, uint arrayCount)
        {
            var arrays = new List<LC4ArrayData>((int)arrayCount);

            // Get the LC4 configuration.
            ClearCommonData();
            LC4ControlRegData reg = GetCommonData();
            // An arrayCount of zero makes endArray fall below startArray, and ReadArrays then
            // throws. With startArray 0 the value wraps around as a uint.
            uint endArray = startArray + arrayCount - 1;

            var modbusControl1 = reg.GetModbusControl1();
            // The first pass stops at the last slot in memory or at endArray, whichever comes
            // first. Example with MaxArrays 14500, startArray 14495, arrayCount 10: endArray is
            // 14504, so the first pass reads 14495 to 14500.
            uint maxArrays = (uint)Math.Min(ArrayInfoByType[(LC4LoggerType)modbusControl1.GetLoggerType()].MaxArrays, endArray);
            ReadArrays(startArray, maxArrays, arrays);
            // Any more left to read?
            if (maxArrays < endArray)
            {
                // This reuses maxArrays as the last array number of the second pass, which is the
                // count still to read. In the example above, 10 - (14500 - 14495 + 1) = 4, so
                // arrays 1 to 4 are read next.
                maxArrays = arrayCount - (maxArrays - startArray + 1);
                ReadArrays(1, maxArrays, arrays);

            }
            return arrays;
        }

        /// <summary>
        /// Take a reading. Tell the LC4 to take a reading and wait for it to complete.
        /// </summary>
        /// <returns>reading</returns>
        public ILCArrayData TakeXReading()
        {
            // X reading bit
            ModbusControl1 control1 = ReadModbusControl1();
            // If the X bit is already set, a reading is in progress, so we just wait for it
            // instead of requesting another.
            if (!control1.Enabled(ModbusControl1.BIT_TAKE_X))
            {
                control1.TakeXReading();
                WriteModbusControl1(control1);
            }

            // Wait for completion, up to 30s
            for (int i = 0; i < 60; i++)
            {
                Thread.Sleep(500);
                control1 = ReadModbusControl1();
                if (!control1.Enabled(ModbusControl1.BIT_TAKE_X))
                {
                    // Read the X reading.
                    return GetXReading();
                }
            }
            throw new ApplicationException("LC4TestReader.cs GetArray(): retries exhausted waiting for X bit to be cleared");
        }
       
        #endregion

        /// <summary>
        /// Tell the LC4 to reboot in "cmdline" mode, where we can type Linux commands over the
        /// LC4 serial port.
        /// </summary>
        public void TerminalMode()
        {
            var modeBits = ReadModbusControl2();
            modeBits.RebootToCmdline();
            WriteModbusControl2(modeBits);
        }

        /// <summary>
        /// Get RTC battery voltage in volts. This takes a few seconds.
        /// </summary>
        /// <returns>Battery voltage in volts.</returns>
        public float RtcBatteryVolts()
        {
            return GetVoltage(true);
        }

        /// <summary>
        /// Get main battery voltage in volts. This takes a few seconds.
        /// </summary>
        /// <returns>Battery voltage in volts.</returns>
        public float MainBatteryVolts()
        {
            return GetVoltage(false);
        }

        private ModbusControl1 ReadModbusControl1()
        {
            // Every read refreshes the cached copy in _commonData, which keeps GetCommonData
            // consistent with the register.
            SetLC4_Page(CTRL_REGS_PAGE);
            ushort val = (ushort)Transport.ReadSingleRegister(NODE, (ushort)LC4_ControlRegisters.ModbusStatusControl1, TRIES, RETRY_MS);

            // Cache this in common data, if available.
            if (_commonData != null)
                _commonData.SetModbusControl1(val);
            return new ModbusControl1(val);
        }

        /// <summary>
        /// Write ModbusControl1 back to LC4, not reading first. For example, after TakeXReading(),
        /// shouldn't read it first because it might already be set.
        /// </summary>
        /// <param name="control1">Value to write</param>
        public void WriteModbusControl1(ModbusControl1 control1)
        {
            // Update in common control data, if available.
            if (_commonData != null)
                _commonData.SetModbusControl1(control1.GetIntegerValue());
            // No read comes first here, so callers pass the full register value they want stored.
            Transport.WriteSingleRegister(NODE, (ushort)LC4_ControlRegisters.ModbusStatusControl1, (short)control1.GetIntegerValue(), TRIES, RETRY_MS);
        }

        private ModbusControl2 ReadModbusControl2()
        {
            SetLC4_Page(CTRL_REGS_PAGE);
            ushort val = (ushort)Transport.ReadSingleRegister(NODE, (ushort)LC4_ControlRegisters.ModbusStatusControl2, TRIES, RETRY_MS);

            // Cache this in common data, if available.
            if (_commonData != null)
                _commonData.SetModbusControl2(val);
            return new ModbusControl2(val);
        }

        private void WriteModbusControl2(ModbusControl2 control2)
        {
            Transport.WriteSingleRegister(NODE, (ushort)LC4_ControlRegisters.ModbusStatusControl2, (short)control2.GetIntegerValue(), TRIES, RETRY_MS);
        }

        public LC4_SensorChansFloatArrayData GageFactors
        {
            get { return GetParams((ushort)LC4_ControlRegisters.CH1_GageFactor, ref _gageFactors); }
            set
            {
                // Assigning null only clears the cache, which makes the next get read the value
                // from the logger. Nothing is written to the LC4.
                if ((_gageFactors = value) == null)
                    return;
                WriteConfigData("GageFactors", _gageFactors, (ushort)LC4_ControlRegisters.CH1_GageFactor);
            }
        }

        public LC4_SensorChansFloatArrayData GageOffsets
        {
            get { return GetParams((ushort)LC4_ControlRegisters.CH1_GageOffset, ref _gageOffsets); }
            set
            {
                if ((_gageOffsets = value) == null)
                    return;
                WriteConfigData("GageOffsets", _gageOffsets, (ushort)LC4_ControlRegisters.CH1_GageOffset);
            }
        }

        public LC4_GageOrThermTypesData GageTypes
        {
            get
            {
                // The cached value is returned while it exists. Setting the property to null
                // forces a fresh read.
                _gageTypes = GetGageOrThermData(_gageTypes, (ushort)LC4_ControlRegisters.CH1_GageType, SensorGroupTypes.GAGE);
                return _gageTypes;
            }
            set
            {
                _gageTypes = value;
                if (_gageTypes == null)
                    return;
                WriteConfigData("GageTypes", _gageTypes, (ushort)LC4_ControlRegisters.CH1_GageType);

                // The enable registers hold one bit per channel, covering channels 1 to 16 and
                // channels 17 to 32. They are written after the type table so that they match it.
                short bitmask = GetSensorBitmask(_gageTypes.SensorTypes, 0);
                Transport.WriteSingleRegister(NODE, (ushort)LC4_ControlRegisters.MuxEnable_1_16, bitmask, TRIES, RETRY_MS);
                bitmask = GetSensorBitmask(_gageTypes.SensorTypes, 16);
                Transport.WriteSingleRegister(NODE, (ushort)LC4_ControlRegisters.MuxEnable_17_32, bitmask, TRIES, RETRY_MS);
            }
        }

        public LC4_GageOrThermTypesData ThermTypes
        {
            get
            {
                _thermTypes = GetGageOrThermData(_thermTypes, (ushort)LC4_ControlRegisters.CH1_TH, SensorGroupTypes.THERMISTOR);
                return _thermTypes;
            }
            set
            {
                _thermTypes = value;
                if (_thermTypes == null)
                    return;
                WriteConfigData("ThermTypes", _thermTypes, (ushort)LC4_ControlRegisters.CH1_TH);

                short bitmask = GetSensorBitmask(_thermTypes.SensorTypes, 0);
                Transport.WriteSingleRegister(NODE, (ushort)LC4_ControlRegisters.THMUX_ENABLE1_16, bitmask, TRIES, RETRY_MS);
                bitmask = GetSensorBitmask(_thermTypes.SensorTypes, 16);
                Transport.WriteSingleRegister(NODE, (ushort)LC4_ControlRegisters.THMUX_ENABLE17_32, bitmask, TRIES, RETRY_MS);
            }
        }

        /// <summary>
        /// Read intervals table. Each group of 3 numbers is: logInterval (in seconds), numberOfArraysToLog,
        /// and singleLogEnabled.
        /// </summary>
        /// <returns>Intervals table</returns>
        public IntervalsTableData ReadIntervalsTable()
        {
            return (IntervalsTableData)ReadConfigData((ushort)LC4_ControlRegisters.LogIt1, new IntervalsTableData());
        }

        /// <summary>
        /// Store intervals table. Each group of 3 numbers is: logInterval (in seconds), numberOfArraysToLog,
        /// and singleLogEnabled.
        /// </summary>
        /// <param name="table">Intervals table</param>
        public void StoreIntervalsTable(IntervalsTableData table)
        {
            WriteConfigData("StoreIntervalsTable", table, (ushort)LC4_ControlRegisters.LogIt1);

            // You gotta do these too.
            var data1 = new LC4_16BitArray(table.logIt);
            // The first interval's logIt value is copied into each of the mirrored counter and
            // master register blocks, so the logger begins with counters that match the new table.
            WriteConfigData("StoreIntervalsTable-LogItRemain1", data1, (ushort)LC4_ControlRegisters.LogItRemain1);
            WriteConfigData("StoreIntervalsTable-SingleLogItRemain1", data1, (ushort)LC4_ControlRegisters.SingleLogItRemain1);
            WriteConfigData("StoreIntervalsTable-LogIt1_MASTER", data1, (ushort)LC4_ControlRegisters.LogIt1_MASTER);
            WriteConfigData("StoreIntervalsTable-SingleLogIt1_MASTER", data1, (ushort)LC4_ControlRegisters.SingleLogIt1_MASTER);
            WriteConfigData("StoreIntervalsTable-LogItRemain1_MASTER", data1, (ushort)LC4_ControlRegisters.LogItRemain1_MASTER);
            WriteConfigData("StoreIntervalsTable-SingleLogItRemain1_MASTER", data1, (ushort)LC4_ControlRegisters.SingleLogItRemain1_MASTER);
            
            // The interval length goes into both 32-bit blocks, at 32099 and at 32111.
            var data2 = new LC4_32BitArray(table.logIntLength);
            WriteConfigData("StoreIntervalsTable-LogIntLength1MSW", data2, (ushort)LC4_ControlRegisters.LogIntLength1_MASTER);
            WriteConfigData("StoreIntervalsTable-LogIntLength1MSW", data2, (ushort)LC4_ControlRegisters.SingleLogIntLength1_MASTER);
        }

        private ushort[] Read16bitArray(ushort address, int num16BitRegisters)
        {
            var ar16 = new LC4_16BitArray(num16BitRegisters);
            var out16 = (LC4_16BitArray)ReadConfigData(address, ar16);
            return out16._array.Value;
        }

        private uint[] Read32bitArray(ushort address, int num32BitRegisters)
        {
            var ar32 = new LC4_32BitArray(num32BitRegisters);
            var out32 = (LC4_32BitArray)ReadConfigData(address, ar32);
            return out32._array.Value;
        }

        /// <summary>
        /// Get a 16-bit bitmask with bit 0 set if sensor = 1, bit 1 set if sensor[1] = 1,
        /// etc. for 16 sensors starting at specified start index in sensors array.
        /// </summary>
        /// <param name="sensors">Sensor array</param>
        /// <param name="start">Starting index in sensors array.</param>
        /// <returns>Bit mask</returns>
        private short GetSensorBitmask(ushort[] sensors, int start)
        {
            uint mask = 0;
            uint value = 1;
            for (int i = start; i < start + 16; ++i)
            {
                // Any nonzero type enables a channel. Reading 16 entries from start requires
                // sensors to have at least start + 16 entries.
                if (sensors[i] > 0)
                    mask |= value;
                // Each shift is truncated to 16 bits, so the value becomes zero after bit 15 and
                // the loop cannot go past 16 bits.
                value = (ushort)(value << 1);
            }
            return ((short)(mask & 0xFFFF));
        }

        /// <summary>
        /// Get Gage or thermistor types configuration data.
        /// </summary>
        /// <param name="data">Existing cached value, or null</param>
        /// <param name="startRegister">16-bit address</param>
        /// <param name="type">Whether we're asking for gages or thermistors</param>
        /// <returns>Types. 0=not installed; 1=Vib Wire; 2=350 ohm Therm; 3=3000 ohm Therm</returns>
        private LC4_GageOrThermTypesData GetGageOrThermData(LC4_GageOrThermTypesData data, ushort startRegister, SensorGroupTypes type)
        {
            if (data == null)
            {
                SetLC4_Page(CTRL_REGS_PAGE);
                var cmdQuery = new CommonDataQuery(NODE, startRegister, (ushort)LC4_GageOrThermTypesData.RegisterCount);
                var cmdReply = new CommonDataResponse(new LC4_GageOrThermTypesData(type));
                Transport.SendAndReceive(cmdQuery, cmdReply, TRIES, RETRY_MS);
                data = (LC4_GageOrThermTypesData)cmdReply.Data;
            }
            return data;
        }

        /// <summary>
        /// Write configuration data.
        /// </summary>
        /// <param name="name">Name of data for exception message</param>
        /// <param name="data">Data obtained by GetGage...() functions</param>
        /// <param name="address">16-bit address</param>
        public void WriteConfigData(string name, LC4CtrlRegDataBase data, ushort address)
        {
            // The fields are packed in FieldList order, so that order has to match the register
            // layout at the target address.
            var buffer = new byte[(ushort)data.ByteLength()];
            uint offset = 0;
            foreach (var field in data.FieldList)
                field.Pack(buffer, ref offset);
            // A false result from WriteBlock is turned into an exception so that a failed write is
            // not silently ignored.
            if (!Transport.WriteBlock(NODE, address, buffer, TRIES, RETRY_MS))
            {
                throw new ApplicationException(string.Format("StoreData {0}: Transport.WriteBlock() returned false", name));
            }
        }

        /// <summary>
        /// Zero readings.
        /// </summary>
        public LC4_SensorChansFloatArrayData ZeroReadings
        {
            get { return GetParams((ushort)LC4_ControlRegisters.CH1_ZeroReading, ref _zeroReadings); }
            set
            {
                if ((_zeroReadings = value) == null)
                    return;
                WriteConfigData("ZeroReadings", _zeroReadings, (ushort)LC4_ControlRegisters.CH1_ZeroReading);
            }
        }

        public void SetLinearCalc()
        {
            Transport.WriteSingleRegister(NODE, (ushort)LC4_ControlRegisters.MuxConv_1_16, 0, TRIES, RETRY_MS);
            Transport.WriteSingleRegister(NODE, (ushort)LC4_ControlRegisters.MuxConv_17_32, 0, TRIES, RETRY_MS);
        }

        private LC4Transport Transport
        {
            get
            {
                // The transport is created lazily on first use, and it is created again after
                // Dispose has cleared it.
                if (_transport == null)
                {
                    if (_portName == null)
                        throw new Exception("No port selected");

                    // A name with a colon is taken as host:port over TCP, and anything else as a
                    // serial port name. int.Parse throws if the port part is not a number.
                    if (_portName.Contains(':'))
                    {
                        string IP_ADDRESS = _portName.Split(':')[0];
                        int PORT = int.Parse(_portName.Split(':')[1]);
                        _transport = new LC4Transport(new ProtocolHelper.TCP.NetworkPortManager(IP_ADDRESS, PORT));
                    }
                    else
                    {
                        _transport = new LC4Transport(new ProtocolHelper.Serial.SerialPortManager(LC4Transport.Parameters(_portName)));
                    }
                }
                return _transport;
            }
        }

        private void ReadArrays(uint startArray, uint endArray, List<LC4ArrayData> arrays)
        {
            // Get the LC4 configuration.
            LC4ControlRegData commonData = GetCommonData();

            // Get number of arrays in memory.
            var modbusControl1 = commonData.GetModbusControl1();
            // Array numbers start at 1 and go up to MaxArrays for the current logger type. An
            // inverted or out-of-range request is rejected before any memory is read.
            if (endArray < startArray || endArray > ArrayInfoByType[(LC4LoggerType)modbusControl1.GetLoggerType()].MaxArrays)
            {
                throw new ApplicationException(string.Format("{0} ReadArrays: invalid parameters: startArray = {1}, endArray={2}.", GetType().Name, startArray, endArray));
            }

            // Figure out the number of bytes to get.
            uint startByteAddress = GetArrayByteAddress(startArray);
            // The end address is the last byte of endArray. With 36 bytes per array, arrays 1 to 2
            // span bytes 0 to 71.
            uint endByteAddress = GetArrayByteAddress(endArray) + (uint)ArrayInfoByType[(LC4LoggerType)modbusControl1.GetLoggerType()].NumberOfBytes - 1;

            // Memory is divided into 8 64K pages. LC4 splits reads at page boundaries, but
            // our code doesn't know that, so we do.
            var bytes = new List<byte>((int)(endByteAddress - startByteAddress));
            ushort startPage = GetPage(startByteAddress);
            ushort endPage = GetPage(endByteAddress);
            // Each pass reads only one 64K page. Later pages start at page << 16, and every page
            // except the last ends at its 0xFFFF offset, so no read crosses the page register's
            // window.
            for (uint page = startPage; page <= endPage; ++page)
            {
                if (page != startPage)
                    startByteAddress = page << 16;
                uint endByteAddr = endByteAddress;
                if (GetPage(endByteAddress) != page)
                    endByteAddr = (page << 16) | 0xFFFF;
                ReadPageBytes(startByteAddress, endByteAddr, bytes);
            }

            // Now convert to arrays.
            ConvertRawBytesToArrays(commonData, startArray, endArray, bytes, arrays);
        }

        private void ReadPageBytes(uint startByteAddress, uint endByteAddress, List<byte> rawBytes)
        {
            // Set the memory page register to read the current page.
            SetLC4_Page(GetPage(startByteAddress));

            uint curAddr = startByteAddress;
            while (curAddr <= endByteAddress)
            {
                // Each request is capped at MODBUS_MAX_DATA bytes. The register count is numBytes
                // / 2, which stays whole because every array size in ArrayInfoByType is even and
                // so is 250.
                var numBytes = (ushort) Math.Min(endByteAddress - curAddr + 1, MODBUS_MAX_DATA);
                // Addresses are sent as 16-bit register offsets within the selected page, so the
                // byte offset is halved.
                var cmdQuery = new ReadHoldingRegistersQuery(NODE, (ushort)(GetAddressWithinPage(curAddr) / 2), (ushort)(numBytes / 2));
                var cmdReply = new ModbusGenericReadBlockResponse((ushort)(numBytes / 2));
                Transport.SendAndReceive(cmdQuery, cmdReply, TRIES, RETRY_MS);
                rawBytes.AddRange(cmdReply.Bytes);
                curAddr += numBytes;
            }
        }

        /// <summary>
        /// Convert raw bytes to the actual arrays data type for the LC4.
        /// </summary>
        /// <param name="commonData">Common data, used to determine logger type.</param>
        /// <param name="startArray">First array array number to convert</param>
        /// <param name="endArray">Last array array number to convert</param>
        /// <param name="rawBytes">Bytes to convert. Startng array aligned at start of bytes</param>
        /// <param name="arrays">Output: Array data</param>
        private void ConvertRawBytesToArrays(LC4ControlRegData commonData, uint startArray, uint endArray, List<byte> rawBytes, List<LC4ArrayData> arrays)
        {
            // Determine LC4 type from its configuration.
            var modbusControl1 = commonData.GetModbusControl1();

            // Control register 2 is read fresh here for the external-battery flag, which is
            // stamped onto each array.
            var modeBits2 = ReadModbusControl2();

            int bytesPerArray = ArrayInfoByType[(LC4LoggerType)modbusControl1.GetLoggerType()].NumberOfBytes;

            // Convert the bytes into separate arrays
            int offset = 0;
            for (uint i = startArray; i <= endArray; ++i)
            {
                var array = new LC4ArrayData(_hostInfo.HostId, commonData.SerialNumber, (LC4LoggerType)modbusControl1.GetLoggerType(), (ushort)i, modeBits2.ExternalBattery());
                // The buffer is one byte longer than the array, and that extra byte is left at
                // zero. UnPack receives bytesPerArray + 1 bytes.
                var arrayData = new byte[bytesPerArray + 1];
                // rawBytes has to start exactly at startArray, and arrays have to lie back to back
                // in memory, for this offset stepping to line up.
                rawBytes.CopyTo(offset, arrayData, 0, bytesPerArray);
                offset += bytesPerArray;

                // Unpack the raw bytes into data fields in the LC4ArrayData object
                uint index1 = 0;
                array.UnPack(arrayData, ref index1);

                arrays.Add(array);
            }
        }

        /// <summary>
        /// Calculate page from memory byte address.
        /// </summary>
        /// <param name="byteAddress"></param>
        /// <returns></returns>
        private ushort GetPage(uint byteAddress)
        {
            // Only three page bits are kept, which gives pages 0 to 7, the eight 64K pages of
            // array memory.
            return (ushort) ((byteAddress >> 16) & 0x7);
        }

        /// <summary>
        /// Calculate address for read operation from byte address.
        /// </summary>
        /// <param name="byteAddress"></param>
        /// <returns></returns>
        private ushort GetAddressWithinPage(uint byteAddress)
        {
            return (ushort)(byteAddress & 0xFFFF);
        }

        /// <summary>
        /// Get offset of array in memory.
        /// </summary>
        /// <param name="arrayNumber"></param>
        /// <returns></returns>
        private uint GetArrayByteAddress(uint arrayNumber)
        {
            if (arrayNumber == 0)
                throw new ApplicationException("GetArrayMemoryAddress: arrayNumber is zero");
            var modbusControl1 = (GetCommonData().GetModbusControl1());
            uint bytesPerArray = (uint)ArrayInfoByType[(LC4LoggerType)modbusControl1.GetLoggerType()].NumberOfBytes;
            // Array n starts at (n - 1) * NumberOfBytes. With 36 bytes per array, array 3 starts
            // at byte 72. Array 0 is rejected because it would underflow.
            return (arrayNumber - 1) * bytesPerArray;
        }

        /// <summary>
        /// Get X Reading.
        /// </summary>
        /// <returns>XReading</returns>
        private LC4ArrayData GetXReading()
        {
            ClearCommonData();
            LC4ControlRegData commonData = GetCommonData();
            var rawBytes = new List<byte>();
            var arrays = new List<LC4ArrayData>();
            // The X reading sits at a fixed location in memory. In the page register's view it
            // falls on page 7, the same page as the control registers.
            ReadPageBytes(StartXByteAddress, EndXByteAddress, rawBytes);
            // The array number is given as 1 only so that the single decoded reading carries a
            // number.
            ConvertRawBytesToArrays(commonData, 1, 1, rawBytes, arrays);
            return arrays.First();
        }

        /// <summary>
        /// Log debug information about the LC4 registers and configuration.
        /// </summary>
        /// <returns>Empty string.</returns>
        public string LogDebugInfo()
        {
            GetCommonData().LogDebugInfo();

            SetLC4_Page(CTRL_REGS_PAGE);
            const ushort PROTECTED_START_REGISTER = 32129;
            const ushort PROTECTED_REGISTER_COUNT = 8;
            LogArray(Read16bitArray(PROTECTED_START_REGISTER, PROTECTED_REGISTER_COUNT), "Protected registers 7D81: ");

            uint serialNumber = Transport.ReadLongRegister(NODE, (ushort)LC4_ControlRegisters.SerialNumberMSW, TRIES, RETRY_MS);
            LogString(String.Format("Serial number is {0} decimal, {1:X} hex", serialNumber, serialNumber));

            LogString(String.Format("ID is {0}", GetId()));

            // Clearing the caches first makes the logged types reflect the logger rather than
            // values held in memory.
            GageTypes = null;
            var types = GageTypes;
            if (types != null)
                LogArray(types.SensorTypes, "Gage Types");

            var vals = Transport.ReadSingleRegister(NODE, (ushort)LC4_ControlRegisters.MuxEnable_1_16, TRIES, RETRY_MS);
            LogString(String.Format("Gage enable 1-16:   {0:x4}", vals));
            vals = Transport.ReadSingleRegister(NODE, (ushort)LC4_ControlRegisters.MuxEnable_17_32, TRIES, RETRY_MS);
            LogString(String.Format("Gage enable 17-32:  {0:x4}", vals));

            ThermTypes = null;
            types = ThermTypes;
            if (types != null)
                LogArray(types.SensorTypes, "Thermistor Types");

            vals = Transport.ReadSingleRegister(NODE, (ushort)LC4_ControlRegisters.THMUX_ENABLE1_16, TRIES, RETRY_MS);
            LogString(String.Format("Thermistor enable 1-16:   {0:x4}", vals));
            vals = Transport.ReadSingleRegister(NODE, (ushort)LC4_ControlRegisters.THMUX_ENABLE17_32, TRIES, RETRY_MS);
            LogString(String.Format("Thermistor enable 17-32:  {0:x4}", vals));

            (ReadIntervalsTable()).LogDebugInfo();

            LogArray(Read16bitArray((ushort)LC4_ControlRegisters.LogItRemain1, IntervalsTableData.NumIntervals), "LogItRemain1-6: ");
            LogArray(Read16bitArray((ushort)LC4_ControlRegisters.SingleLogItRemain1, IntervalsTableData.NumIntervals), "SingleLogItRemain1-6: ");
            LogArray(Read16bitArray((ushort)LC4_ControlRegisters.LogIt1_MASTER, IntervalsTableData.NumIntervals), "LogIt1MASTER -6: ");
            LogArray(Read16bitArray((ushort)LC4_ControlRegisters.SingleLogIt1_MASTER, IntervalsTableData.NumIntervals), "SingleLogIt1_MASTER -6: ");
            LogArray(Read16bitArray((ushort)LC4_ControlRegisters.LogItRemain1_MASTER, IntervalsTableData.NumIntervals), "LogItRemain1_MASTER -6: ");
            LogArray(Read16bitArray((ushort)LC4_ControlRegisters.SingleLogItRemain1_MASTER, IntervalsTableData.NumIntervals), "SingleLogItRemain1_MASTER -6: ");
            LogArray(Read32bitArray((ushort)LC4_ControlRegisters.LogIntLength1_MASTER, IntervalsTableData.NumIntervals), "LogIntLength1_MASTER -6: ");
            LogArray(Read32bitArray((ushort)LC4_ControlRegisters.SingleLogIntLength1_MASTER, IntervalsTableData.NumIntervals), "SingleLogIntLength1_MASTER -6: ");

            var gageFactors = GageFactors;
            LogArray(gageFactors.FloatArray, "Gage factors (should all be 1): ");
            var gageOffsets = GageOffsets;
            LogArray(gageOffsets.FloatArray, "Gage offsets (should all be 0): ");
            return "";
        }

        private void LogArray<T>(T[] array, string header)
        {
            StringBuilder b = new StringBuilder(header);
            for (int i = 0; i < array.Length; ++i)
            {
                if (i > 0)
                    b.Append(",");
                b.Append(String.Format(" {0}: {1}", i, array[i]));
            }
            LogString(b.ToString());
        }

        private void LogString(string msg)
        {
            // Global logging is initialized by Agent.Core
            ApplicationLog.UseGlobalLogger(new LogEntry(MessageLevel.Debug, ClassName, msg));
        }

        /// <summary>
        /// Get Coin or Main Cell Battery Voltage. This requires several operations
        /// and several seconds.
        /// </summary>
        /// <param name="readRTC">True to read backup battery (battery inside RTC)</param>
        /// <returns></returns>
        private float GetVoltage(bool readRTC)
        {
            float divisor;
            // Control register 2 selects the voltage source, and the ADC result appears in
            // register 32062 after a short settle time.
            var control2 = ReadModbusControl2();
            if (readRTC)
            {
                control2.ReadCoin();
                divisor = 1.44f;
            }
            else if (control2.ExternalBattery())
            {
                control2.Read12V();
                divisor = 9.065f;
            }
            else
            {
                control2.Read3V();
                divisor = 4.554f;
            }
            WriteModbusControl2(control2);
            Thread.Sleep(150);
            
            // This uses _transport directly. That field is only known to be non-null because
            // ReadModbusControl2 above already went through Transport.
            short val = _transport.ReadSingleRegister(NODE, (ushort)LC4_ControlRegisters.BatteryReading, TRIES, RETRY_MS);
            // This scales a 12-bit count on a 2.5 V reference, then applies the divider for the
            // chosen source. For example, 2048 on the coin cell gives 1.25 * 1.44 = 1.8 V.
            return 2.5f * val / 4096 * divisor;
        }

        private LC4_SensorChansFloatArrayData GetParams(ushort paramAddress, ref LC4_SensorChansFloatArrayData myParams)
        {
            if (myParams != null)
                return myParams;

            SetLC4_Page(CTRL_REGS_PAGE);
            var cmdQuery = new CommonDataQuery(NODE, paramAddress, (ushort)LC4_SensorChansFloatArrayData.RegisterCount);
            var cmdReply = new CommonDataResponse(new LC4_SensorChansFloatArrayData());
            Transport.SendAndReceive(cmdQuery, cmdReply, TRIES, RETRY_MS);
            myParams = (LC4_SensorChansFloatArrayData)cmdReply.Data;
            return myParams;
        }

        /// <summary>
        /// Read data stored in the LC4 configuration. Data can be up to 250 bytes.
        /// </summary>
        /// <param name="registerAddress">16-bit address of register</param>
        /// <param name="data">Output. New instance of type expected to get from LC4</param>
        /// <returns></returns>
        private LC4CtrlRegDataBase ReadConfigData(ushort registerAddress, LC4CtrlRegDataBase data)
        {
            SetLC4_Page(CTRL_REGS_PAGE);

            var cmdQuery = new CommonDataQuery(NODE, registerAddress, data.RegisterLength());
            var cmdReply = new CommonDataResponse(data);
            Transport.SendAndReceive(cmdQuery, cmdReply, TRIES, RETRY_MS);
            return cmdReply.Data;
        }

        /// <summary>
        /// Set the memory page register.
        /// </summary>
        /// <param name="pageNum">page (0 to 8)</param>
        private void SetLC4_Page(ushort pageNum)
        {
            // All register addresses after this call refer to the selected page, and page 7 is the
            // one that holds the control registers.
            Transport.WriteSingleRegister(NODE, (ushort)LC4_ControlRegisters.ModbusPage, (short) pageNum, TRIES, RETRY_MS);
        }

        #region members

        // Identifies this LC. Used in log GetMessage to help user know which LC4 is the LC4.
        private readonly ISensorHostInfo _hostInfo;

        // Serial port name, to link to GUI user action in log file.
        private readonly string _portName;

        private const byte NODE = 1;

        // first byte of Output position for array in memory.
        private const uint StartXByteAddress = 0x7F820;
        // last byte of Output position for array in memory.
        private const uint EndXByteAddress = 0x7F9E8;
        
        // Common control registers.
        private LC4ControlRegData _commonData = null;
        private DateTime commonDataLastReadUtc = DateTime.MinValue;
        private LC4_SensorChansFloatArrayData _zeroReadings = null;
        private LC4_SensorChansFloatArrayData _gageFactors = null;
        private LC4_SensorChansFloatArrayData _gageOffsets = null;
        private LC4_GageOrThermTypesData _gageTypes = null;
        private LC4_GageOrThermTypesData _thermTypes = null;

        /// <summary>
        /// Max data bytes in a Modbus message.
        /// </summary>
        private const int MODBUS_MAX_DATA = 250;

        /// <summary>
        /// Wait 100ms before retry a serial port access.
        /// </summary>
        private const int RETRY_MS = 100;

        /// <summary>
        /// 27 tries -- a couple seconds. This is more than we expect would be needed
        /// </summary>
        private const int TRIES = 27;

        #endregion

        #region _Transport

        LC4Transport _transport = null;

        #endregion
    }
}
