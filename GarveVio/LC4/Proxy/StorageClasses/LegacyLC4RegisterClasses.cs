/*
 * Defines in-memory images of LC4 register blocks, each kept as an ordered list of data fields
 * whose sequence sets the order of the block's values. The base class sums the listed fields'
 * lengths to give the block's size in bytes and in 16-bit registers, so every derived constructor
 * must fill the list before those sizes are asked for. The sensor block holds one float per
 * channel and forces its input to exactly 32 entries. The control block exposes selected fields
 * through accessors and can dump them to the log. ModbusControl2 holds a single 16-bit register
 * and sets or clears named bits in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using ProtocolHelper.DataFieldTypes;
using System.Runtime.InteropServices;
using GarveVio.LC4.Proxy.DataFieldTypes;

namespace GarveVio.LC4.Proxy.StorageClasses
{
    /// <summary>
    /// Block of per-channel float values, one per sensor channel, stored in a single array field.
    /// </summary>
    public class LC4_SensorChansFloatArrayData : LC4CtrlRegDataBase
    {
        private const int SensorChannelCount = 32;

        protected readonly FloatArrayDataField _floatArray;

        /// <summary>
        /// 32 channels at four bytes per float give 128 bytes, which is 64 two-byte registers.
        /// </summary>
        public const uint RegisterCount = 64;

        public float[] FloatArray
        {
            get { return _floatArray.Value; }
        }

        /// <summary>
        /// A null array takes the zero-filled branch of AlignArrayLength, so this constructor
        /// yields 32 zeros and the 1f default is never used.
        /// </summary>
        public LC4_SensorChansFloatArrayData() : this(null, 1f) { }

        public LC4_SensorChansFloatArrayData(float[] values, float defaultVal)
        {
            // The array is resized to the channel count before it is wrapped, so the field always
            // holds 32 values.
            _floatArray = new FloatArrayDataField(this.AlignArrayLength(values, defaultVal), Int32ByteOrder.OriginalOtherByteOrder);

            _fieldList = new List<IDataField>()
            {
                _floatArray,
            };
        }

        /// <summary>
        /// Returns an array of exactly SensorChannelCount values; defVal only fills positions the
        /// input does not reach.
        /// </summary>
        private float[] AlignArrayLength(float[] vals, float defVal)
        {
            // A null input gives 32 zeros, not 32 copies of defVal.
            if (vals == null) { return new float[SensorChannelCount]; }
            // An array that already has the right length is returned as is, so the field shares it
            // with the caller.
            if (vals.Length == SensorChannelCount) { return vals; }

            List<float> newVals = new List<float>(SensorChannelCount);
            // Longer inputs are cut to their first 32 values; shorter ones run past their end and
            // are padded in the catch below.
            for (int i = 0; i < SensorChannelCount; i++)
            {
                try
                {
                    newVals.Add(vals[i]);
                }
                catch (IndexOutOfRangeException)
                {
                    // Example: a 30-element input keeps indices 0 to 29 and sets indices 30 and 31
                    // to defVal.
                    newVals.Add(defVal);
                }
            }
            return newVals.ToArray();
        }

        /// <summary>
        /// Produces index and value pairs separated by commas, each with a leading space, such as "
        /// 0: 1.5, 1: 2".
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < _floatArray.Value.Length; ++i)
            {
                if (i > 0) { builder.Append(","); }
                builder.Append(string.Format(" {0}: {1}", i, _floatArray.Value[i]));
            }
            return builder.ToString();
        }
    }

    /// <summary>
    /// Base for register blocks; derived constructors must assign _fieldList, because ByteLength
    /// and RegisterLength iterate it.
    /// </summary>
    public class LC4CtrlRegDataBase
    {
        /// <summary>
        /// The order of entries defines the block's layout, so inserting or reordering fields
        /// shifts every later value.
        /// </summary>
        protected List<IDataField> _fieldList;

        public bool BigEndian { get; set; }

        public IEnumerable<IDataField> FieldList { get { return _fieldList; } }

        /// <summary>
        /// Adds up each field's Length; a list holding one 2-byte and one 4-byte field gives 6.
        /// </summary>
        public uint ByteLength()
        {
            uint length = 0;
            foreach (IDataField field in _fieldList)
            {
                length += field.Length;
            }
            return length;
        }

        /// <summary>
        /// Integer division turns bytes into 16-bit registers, so 6 bytes give 3 and an odd
        /// trailing byte is dropped.
        /// </summary>
        public ushort RegisterLength()
        {
            return (ushort)(ByteLength() / 2);
        }

        public LC4CtrlRegDataBase()
        {
            // Every block starts out flagged big-endian unless a caller changes it.
            this.BigEndian = true;
        }

    }

    /// <summary>
    /// Control and status register block of the logger. The constructor fixes the order of its
    /// fields, and the accessors read or write single fields in place.
    /// </summary>
    public class LC4ControlRegData : LC4CtrlRegDataBase
    {
        private const string ClassName = "LC4ControlRegData";

        public const uint RegisterCount = 124;

        /// <summary>
        /// Builds the ModbusControl1 view from the current register value; new values are written
        /// back through SetModbusControl1.
        /// </summary>
        public ModbusControl1 GetModbusControl1()
        {
            return new ModbusControl1(_modStatusControl1.Value);
        }

        public void SetModbusControl1(ushort value)
        {
            _modStatusControl1.Value = value;
        }

        public void SetModbusControl2(ushort value)
        {
            _modStatusControl2.Value = value;
        }

        public ushort TrapRegister()
        {
            return _trapRegister.Value;
        }

        /// <summary>
        /// The stored field is 16 bits wide and is widened to UInt32 here.
        /// </summary>
        public UInt32 BaudRate
        {
            get { return _baudRate.Value; }
        }

        /// <summary>
        /// Converts the scan interval to seconds: 1 h 30 m 15 s gives 3600 + 1800 + 15 = 5415. Even
        /// with all three at 65535 the result stays below Int32.MaxValue.
        /// </summary>
        public Int32 ScanRate()
        {
            return (_scanHours.Value * 3600) +
                    (_scanMinutes.Value * 60) +
                    (_scanSeconds.Value);
        }

        internal ushort FirmwareVersion
        {
            get { return _softwareRevision.Value; }
        }

        internal ushort HardwareVersion
        {
            get { return _hardwareRevision.Value; }
        }

        public UInt16 MemoryStatus
        {
            get { return _memoryStatus.Value; }
        }

        public UInt16 OutputPosition
        {
            get { return _outputPosition.Value; }
        }

        public UInt32 SerialNumber
        {
            get { return _serialNumber.Value; }
        }

        /// <summary>
        /// Both directions go through the id field, which converts between its stored form and a
        /// Guid.
        /// </summary>
        public Guid Id
        {
            get { return _id.GetId(); }
            set { _id.SetId(value); }
        }

        /// <summary>
        /// Each field below is one slot in the block; only those added to _fieldList in the
        /// constructor take part in the layout and length.
        /// </summary>
        protected readonly UInt16DataField _controlReg1 = new UInt16DataField(true);
        protected readonly UInt16DataField _controlReg2 = new UInt16DataField(true);
        protected readonly UInt16DataField _displayControl = new UInt16DataField(true);
        protected readonly UInt16DataField _framMemory = new UInt16DataField(true);
        protected readonly UInt16DataField _controlPort = new UInt16DataField(true);
        protected readonly UInt16DataField _memoryStatus = new UInt16DataField(true);
        protected readonly UInt16DataField _outputPosition = new UInt16DataField(true);
        protected readonly UInt16DataField _userPosition = new UInt16DataField(true);
        protected readonly UInt16DataField _batteryCounts = new UInt16DataField(true);
        /// <summary>
        /// Per-interval tables sized by IntervalsTableData.NumIntervals, one element per logging
        /// interval.
        /// </summary>
        protected readonly Uint16ArrayDataField _logItRemain1_6 = new Uint16ArrayDataField(new UInt16[IntervalsTableData.NumIntervals]);
        protected readonly Uint16ArrayDataField _singleLogItRemain1_6 = new Uint16ArrayDataField(new UInt16[IntervalsTableData.NumIntervals]);
        protected readonly Uint16ArrayDataField _logIt1_6 = new Uint16ArrayDataField(new UInt16[IntervalsTableData.NumIntervals]);
        protected readonly Uint16ArrayDataField _singleLogIt1_6 = new Uint16ArrayDataField(new UInt16[IntervalsTableData.NumIntervals]);
        protected readonly Uint32ArrayDataField _logIntLength1_6 = new Uint32ArrayDataField(new UInt32[IntervalsTableData.NumIntervals]);
        protected readonly Uint32ArrayDataField _singleLogIntLength1_6 = new Uint32ArrayDataField(new UInt32[IntervalsTableData.NumIntervals]);
        protected readonly Uint16ArrayDataField _logItMaster1_6 = new Uint16ArrayDataField(new UInt16[IntervalsTableData.NumIntervals]);
        protected readonly Uint16ArrayDataField _singleLogItMaster1_6 = new Uint16ArrayDataField(new UInt16[IntervalsTableData.NumIntervals]);
        protected readonly Uint16ArrayDataField _logItRemainMaster1_6 = new Uint16ArrayDataField(new UInt16[IntervalsTableData.NumIntervals]);
        protected readonly Uint16ArrayDataField _singleLogItRemainMaster1_6 = new Uint16ArrayDataField(new UInt16[IntervalsTableData.NumIntervals]);
        protected readonly Uint32ArrayDataField _logIntLengthMaster1_6 = new Uint32ArrayDataField(new UInt32[IntervalsTableData.NumIntervals]);
        protected readonly Uint32ArrayDataField _singleLogIntLengthMaster1_6 = new Uint32ArrayDataField(new UInt32[IntervalsTableData.NumIntervals]);
        protected readonly UInt32DataField _totalStartSeconds = new UInt32DataField(true);
        protected readonly UInt32DataField _totalStopSeconds = new UInt32DataField(true);
        protected readonly UInt32DataField _scratch = new UInt32DataField(true);
        protected readonly UInt16DataField _baudRate = new UInt16DataField(true);
        protected readonly UInt16DataField _modSlaveAddress = new UInt16DataField(true);
        protected readonly UInt16DataField _hardwareRevision = new UInt16DataField(true);
        protected readonly UInt16DataField _softwareRevision = new UInt16DataField(true);
        protected readonly UInt32DataField _serialNumber = new UInt32DataField(true);
        protected readonly UInt16DataField _reserved1 = new UInt16DataField(true);
        protected readonly UInt16DataField _reserved2 = new UInt16DataField(true);
        protected readonly UInt32DataField _passWord = new UInt32DataField(true);
        protected readonly UInt16DataField _modbusPage = new UInt16DataField(true);
        protected readonly UInt16DataField _modStatusControl1 = new UInt16DataField(true);
        protected readonly UInt16DataField _modStatusControl2 = new UInt16DataField(true);
        /// <summary>
        /// A composite field; its own list of sub-fields is spliced into this block's list in the
        /// constructor.
        /// </summary>
        protected readonly LC4CurrentDateTimeField _rtcTime = new LC4CurrentDateTimeField();
        protected readonly Uint16ArrayDataField _reserved1_2 = new Uint16ArrayDataField(new UInt16[2]);
        protected readonly UInt16DataField _muxEnable = new UInt16DataField(true);
        protected readonly UInt16DataField _muxEnable1_16 = new UInt16DataField(true);
        protected readonly UInt16DataField _muxEnable17_32 = new UInt16DataField(true);
        protected readonly UInt16DataField _muxConv1_16 = new UInt16DataField(true);
        protected readonly UInt16DataField _muxConv17_32 = new UInt16DataField(true);
        protected readonly UInt16DataField _scanHours = new UInt16DataField(true);
        protected readonly UInt16DataField _scanMinutes = new UInt16DataField(true);
        protected readonly UInt16DataField _scanSeconds = new UInt16DataField(true);
        protected readonly UInt16DataField _loggingStopHours = new UInt16DataField(true);
        protected readonly UInt16DataField _loggingStopMinutes = new UInt16DataField(true);
        protected readonly UInt16DataField _loggingStopSeconds = new UInt16DataField(true);
        protected readonly UInt16DataField _trapRegister = new UInt16DataField(true);
        protected readonly UInt16DataField _portOffHours = new UInt16DataField(true);
        protected readonly UInt16DataField _portOffMinutes = new UInt16DataField(true);
        protected readonly UInt16DataField _portOnHours = new UInt16DataField(true);
        protected readonly UInt16DataField _portOnMinutes = new UInt16DataField(true);
        protected readonly UInt16DataField _startHours = new UInt16DataField(true);
        protected readonly UInt16DataField _startMinutes = new UInt16DataField(true);
        protected readonly UInt16DataField _startSeconds = new UInt16DataField(true);
        protected readonly UInt16DataField _loggingStartDay = new UInt16DataField(true);
        protected readonly LC4IdDataField _id = new LC4IdDataField();

        /// <summary>
        /// Order of the entries below is the block's layout, from its first register to its last.
        /// </summary>
        public LC4ControlRegData()
        {
            _fieldList = new List<IDataField>()
            {
                _controlReg1,
                _controlReg2,
                _displayControl,
                _framMemory,
                _controlPort,
                _memoryStatus,
                _outputPosition,
                _userPosition,
                _batteryCounts,
                _logItRemain1_6,
                _singleLogItRemain1_6,
                _logItMaster1_6,
                _singleLogItMaster1_6,
                _logItRemainMaster1_6,
                _singleLogItRemainMaster1_6,
                _logIntLengthMaster1_6,
                _singleLogIntLengthMaster1_6,
                _totalStartSeconds,
                _totalStopSeconds,
                _scratch,
                _baudRate,
                _modSlaveAddress,
                _hardwareRevision,
                _softwareRevision,
                _serialNumber,
                _reserved1,
                _reserved2,
                _passWord,
                _modbusPage,
                _modStatusControl1,
                _modStatusControl2,
            };

            // The clock's sub-fields sit directly after the second status/control register and
            // before the second reserved pair, keeping that position in the layout.
            _fieldList.AddRange(_rtcTime.FieldList);

            _fieldList.AddRange(new List<IDataField>()
            {
                _reserved1_2,
                _muxEnable,
                _muxEnable1_16,
                _muxEnable17_32,
                _muxConv1_16,
                _muxConv17_32,
                _scanHours,
                _scanMinutes,
                _scanSeconds,
                _loggingStopHours,
                _loggingStopMinutes,
                _loggingStopSeconds,
                _trapRegister,
                _portOffHours,
                _portOffMinutes,
                _portOnHours,
                _portOnMinutes,
                _startHours,
                _startMinutes,
                _startSeconds,
                _loggingStartDay,
                _id
            });
        }

        /// <summary>
        /// Writes a snapshot of key registers to the log, mostly as four-digit hex, and splits
        /// Modbus Control 1 into its bit fields.
        /// </summary>
        public void LogDebugInfo()
        {
            LogString(string.Format("Memory Status:      {0:x4}", _memoryStatus.Value));
            LogString(string.Format("Output position:    {0:x4}", _outputPosition.Value));
            LogString(string.Format("User Position:      {0:x4}", _userPosition.Value));
            LogString(string.Format("Hardware revision:  {0:x4}", _hardwareRevision.Value));
            LogString(string.Format("Software revision:  {0:x4}", _softwareRevision.Value));
            // The serial number is 32 bits, so x4 sets only a minimum width and larger values
            // print more digits.
            LogString(string.Format("Serial number:      {0:x4}", _serialNumber.Value));

            LogString(string.Format("Modbus Control 1:   {0:x4}", _modStatusControl1.Value));
            // The low four bits of Modbus Control 1 hold the LC4 type and print as a decimal
            // number.
            LogString(string.Format("  LC4 type:         {0}", _modStatusControl1.Value & 0x000f));
            // Each flag line prints the masked value, so a set flag shows as its bit value and a
            // clear one as 0000.
            LogString(string.Format("  interval table:   {0:x4}", _modStatusControl1.Value & ModbusControl1.BIT_LOGINTERVALS));
            LogString(string.Format("  BT:               {0:x4}", _modStatusControl1.Value & ModbusControl1.BIT_BT));
            LogString(string.Format("  BT_Timer:         {0:x4}", _modStatusControl1.Value & ModbusControl1.BIT_BT_TIMER));
            LogString(string.Format("  CP:               {0:x4}", _modStatusControl1.Value & ModbusControl1.BIT_CP));
            LogString(string.Format("  CP_Timer:         {0:x4}", _modStatusControl1.Value & ModbusControl1.BIT_CP_TIMER));
            LogString(string.Format("  Sync:             {0:x4}", _modStatusControl1.Value & ModbusControl1.BIT_SYNC));
            LogString(string.Format("  Log Start Timer:  {0:x4}", _modStatusControl1.Value & ModbusControl1.BIT_START));
            LogString(string.Format("  Log Stop Timer:   {0:x4}", _modStatusControl1.Value & ModbusControl1.BIT_STOP));
            LogString(string.Format("  Logging:          {0:x4}", _modStatusControl1.Value & ModbusControl1.BIT_LOGGING));

            LogString(string.Format("Modbus Control 2:   {0:x4}", _modStatusControl2.Value));
            LogString(string.Format("  Memory Wrap:      {0:x4}", _modStatusControl2.Value & ModbusControl2.BIT_WRAP));

            LogString(string.Format("Mux_Conv1 (calc):   {0:x4}", _muxConv1_16.Value));
            LogString(string.Format("Mux_Conv17 (calc):  {0:x4}", _muxConv17_32.Value));
            LogString(string.Format("Scan interval HH:MM:SS {0}:{1}:{2}",
                _scanHours.Value, _scanMinutes.Value, _scanSeconds.Value));
            LogString(string.Format("Log stop HH:MM      {0}:{1}", _loggingStopHours.Value, _loggingStopMinutes.Value));
            LogString(string.Format("port off HH:MM      {0}:{1}", _portOffHours.Value, _portOffMinutes.Value));
            LogString(string.Format("port on HH:MM       {0}:{1}", _portOnHours.Value, _portOnMinutes.Value));
            LogString(string.Format("(log) start HH:MM   {0}:{1}", _startHours.Value, _startMinutes.Value));
        }

        /// <summary>
        /// Sends each line to the global application logger at Performance level, tagged with
        /// ClassName as its source.
        /// </summary>
        void LogString(string msg)
        {
            Agent.Core.Logging.ApplicationLog.UseGlobalLogger(
                new Agent.Core.Logging.LogEntry(Agent.Core.Logging.MessageLevel.Performance, ClassName, msg));
        }
    } //class LC4ControlRegData

    /// <summary>
    /// A single 16-bit control register with named bits. Command methods only change this in-memory
    /// value.
    /// </summary>
    public class ModbusControl2 : LC4CtrlRegDataBase
    {
        /// <summary>
        /// Mask used to build the inverse of a bit when clearing it.
        /// </summary>
        private const UInt16 ALL_BITS = 0xffff;
        public const UInt16 BIT_RESET_MEM_POINTERS = 0x0001;
        public const UInt16 BIT_REBOOT = 0x0002;
        public const UInt16 BIT_CMDLINE = 0x0004;
        public const UInt16 BIT_DEFAULTS = 0x0008;
        public const UInt16 BIT_READ_COIN_VOLTAGE = 0x0010;
        public const UInt16 BIT_READ_3V_VOLTAGE = 0x0020;
        public const UInt16 BIT_READ_12V_VOLTAGE = 0x0040;
        public const UInt16 BIT_12V_CONNECTED = 0x0080;
        public const UInt16 BIT_SERIAL = 0x0100;
        public const UInt16 BIT_WRAP = 0x0200;
        public const UInt16 BIT_RESET_OCCURRED = 0x0400;

        private readonly UInt16DataField Register = new UInt16DataField(true);

        /// <summary>
        /// The register is the block's only field, so ByteLength reports that one field's length.
        /// </summary>
        public ModbusControl2(ushort value)
        {
            _fieldList = new List<IDataField>()
            {
                Register,
            };

            Register.Value = value;
        }

        /// <summary>
        /// True when any bit of the mask is set, so a mask of several bits tests whether at least
        /// one of them is set.
        /// </summary>
        public bool BitValue(ushort bit)
        {
            return ((Register.Value & bit) != 0);
        }

        public ushort GetIntegerValue()
        {
            return Register.Value;
        }

        /// <summary>
        /// This and the following command methods only set their bit; none of them clears it.
        /// </summary>
        public void ResetMemPointers()
        {
            UpdateBit(true, BIT_RESET_MEM_POINTERS);
        }

        public void Reboot()
        {
            UpdateBit(true, BIT_REBOOT);
        }

        public void RebootToCmdline()
        {
            UpdateBit(true, BIT_CMDLINE);
        }

        public void ReadCoin()
        {
            UpdateBit(true, BIT_READ_COIN_VOLTAGE);
        }

        public void Read3V()
        {
            UpdateBit(true, BIT_READ_3V_VOLTAGE);
        }

        public void Read12V()
        {
            UpdateBit(true, BIT_READ_12V_VOLTAGE);
        }

        /// <summary>
        /// Reads the 12 V connected flag instead of setting a command bit.
        /// </summary>
        public bool ExternalBattery()
        {
            return BitValue(BIT_12V_CONNECTED);
        }

        /// <summary>
        /// The only method here that can both set and clear its bit, depending on value.
        /// </summary>
        public void EnableWrap(bool value)
        {
            UpdateBit(value, BIT_WRAP);
        }

        /// <summary>
        /// Clears the reset-occurred flag and leaves all other bits as they were.
        /// </summary>
        public void ClearResetOccurred()
        {
            UpdateBit(false, BIT_RESET_OCCURRED);
        }

        /// <summary>
        /// Sets the bit with OR, or clears it with AND against its inverse; other bits are kept
        /// either way.
        /// </summary>
        private void UpdateBit(bool value, UInt16 bit)
        {
            if (value)
            {
                Register.Value |= bit;
            }
            else
            {
                // Example: clearing BIT_WRAP (0x0200) uses the mask 0xffff ^ 0x0200 = 0xfdff.
                Register.Value &= (ushort)(ALL_BITS ^ bit);
            }
        }
    } //class ModbusControl2
}
