/*
 * Defines the controller register blocks exchanged with the logger, each a LC4CtrlRegDataBase
 * whose constructor fills _fieldList in register order. Two wrapper types hold a single 16-bit or
 * 32-bit array field. ModbusControl1 holds one 16-bit control word: bits 4–15 are single flags and
 * bits 0–3 the logger type. LC4CurrentDateTimeField holds six 16-bit date and time words with the
 * year counted from 2000. The sensor type, gage offset and gage factor blocks each hold 32
 * entries, and each float entry spans two registers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using GarveVio.LC4.Proxy.DataFieldTypes;
using GarveVio.LC4.Proxy.Transport;
using Agent.Core.SensorNetworks;
using ProtocolHelper.DataFieldTypes;

namespace GarveVio.LC4.Proxy.StorageClasses
{
    public class LC4_16BitArray : LC4CtrlRegDataBase
    {
        /// <summary>
        /// The second constructor stores the given field itself, so the caller and this block share
        /// it.
        /// </summary>
        public readonly Uint16ArrayDataField _array;

        public LC4_16BitArray(int length)
        {
            _array = new Uint16ArrayDataField(new ushort[length]);
            _fieldList = new List<IDataField> { _array };
        }

        public LC4_16BitArray(Uint16ArrayDataField array)
        {
            _array = array;
            _fieldList = new List<IDataField> { _array };
        }
    }

    public class LC4_32BitArray : LC4CtrlRegDataBase
    {
        public readonly Uint32ArrayDataField _array;

        public LC4_32BitArray(int length)
        {
            _array = new Uint32ArrayDataField(new uint[length]);
            _fieldList = new List<IDataField> {_array};
        }

        public LC4_32BitArray(Uint32ArrayDataField array)
        {
            _array = array;
            _fieldList = new List<IDataField> {_array};
        }
    }

    public class ModbusControl1 : LC4CtrlRegDataBase
    {
        /// <summary>
        /// Each constant is one bit from 4 to 15. Bits 0–3 belong to LOGGER_TYPE_MASK.
        /// </summary>
        public const ushort BIT_SET_RTC       = 0x0010;
        public const ushort BIT_LOGINTERVALS  = 0x0020;
        public const ushort BIT_BT            = 0x0040;
        public const ushort BIT_BT_TIMER      = 0x0080;
        public const ushort BIT_CP            = 0x0100;
        public const ushort BIT_CP_TIMER      = 0x0200;
        public const ushort BIT_SYNC          = 0x0400;
        public const ushort BIT_START         = 0x0800;
        public const ushort BIT_STOP          = 0x1000;
        public const ushort BIT_GET_RTC       = 0x2000;
        public const ushort BIT_TAKE_X        = 0x4000;
        public const ushort BIT_LOGGING       = 0x8000;

        private const ushort ALL_BITS         = 0xFFFF;
        protected const ushort LOGGER_TYPE_MASK = 0x000F;
	
        private readonly UInt16DataField Register = new UInt16DataField(true);

        public ModbusControl1(ushort value)
        {
            _fieldList = new List<IDataField>() { Register };
            Register.Value = value;
        }

        public ushort GetIntegerValue()
        {
            return Register.Value;
        }

        public int GetLoggerType()
        {
            return Register.Value & LOGGER_TYPE_MASK;
        }

        public void SetLoggerType(LC4LoggerType type)
        {
            // Subtraction binds tighter than &, so this is Value & 0xFFF0, clearing only the type
            // bits. Example: 0x8025 with type 3 becomes 0x8020, then 0x8023. The type value must
            // fit in four bits, or it also sets flag bits.
            Register.Value = (ushort)(Register.Value & ALL_BITS - LOGGER_TYPE_MASK);
            Register.Value = (ushort)(Register.Value | (ushort)type);
        }

        public bool Enabled(ushort bit)
        {
            // With a mask of several bits, this is true when any one of them is set.
            return (Register.Value & bit) != 0;
        }
	
        public void SetRTC()
        {
            // This, GetRTC and TakeXReading only set their bit. Nothing in this class clears them
            // again.
            UpdateBit(true, BIT_SET_RTC);
	    }

        public void EnableLogIntervals(bool enable)
        {
            UpdateBit(enable, BIT_LOGINTERVALS);
	    }

        public void EnableBT(bool enable)
        {
            UpdateBit(enable, BIT_BT);
	    }

        public void EnableBT_Timer(bool enable)
        {
            UpdateBit(enable, BIT_BT_TIMER);
	    }

        public void EnableCP(bool enable)
        {
            UpdateBit(enable, BIT_CP);
	    }

        public void EnableCP_Timer(bool enable)
        {
            UpdateBit(enable, BIT_CP_TIMER);
	    }

        public void EnableSync(bool enable)
        {
            UpdateBit(enable, BIT_SYNC);
	    }

        public void EnableStart(bool enable)
        {
            UpdateBit(enable, BIT_START);
	    }

        public void EnableStop(bool enable)
        {
            UpdateBit(enable, BIT_STOP);
	    }

        public void GetRTC()
        {
            UpdateBit(true, BIT_GET_RTC);
	    }

        public void TakeXReading()
        {
            UpdateBit(true, BIT_TAKE_X);
        }

        public void EnableLogging(bool enable)
        {
            UpdateBit(enable, BIT_LOGGING);
        }

        private void UpdateBit(bool value, ushort bit)
        {
            if (value)
                Register.Value = (ushort)(Register.Value | bit);
            else
                Register.Value = (ushort)(Register.Value & (ALL_BITS - bit));
        }
    }

    public class LC4CurrentDateTimeField : LC4CtrlRegDataBase
    {
        /// <summary>
        /// Six 16-bit registers, one per date or time part.
        /// </summary>
        public const uint RegisterCount = 6;

        private readonly UInt16DataField _year = new UInt16DataField(true);
        private readonly UInt16DataField _month = new UInt16DataField(true);
        private readonly UInt16DataField _day = new UInt16DataField(true);
        private readonly UInt16DataField _hours = new UInt16DataField(true);
        private readonly UInt16DataField _minutes = new UInt16DataField(true);
        private readonly UInt16DataField _seconds = new UInt16DataField(true);

        public LC4CurrentDateTimeField(DateTime time)
        {
            // The year is sent as an offset from 2000. Years before 2000 wrap to large ushort
            // values, which DateAndTime then cannot read back.
            _year.Value = (ushort)(time.Year - 2000);
            _month.Value = (ushort)time.Month;
            _day.Value = (ushort)time.Day;
            _hours.Value = (ushort)time.Hour;
            _minutes.Value = (ushort)time.Minute;
            _seconds.Value = (ushort)time.Second;

            // The list order is year, month, day, hours, minutes, seconds, matching ByteData.
            _fieldList = new List<IDataField>();
            _fieldList.Add(_year);
            _fieldList.Add(_month);
            _fieldList.Add(_day);
            _fieldList.Add(_hours);
            _fieldList.Add(_minutes);
            _fieldList.Add(_seconds);
        }

        /// <summary>
        /// Uses UTC time, matching DateAndTime, which reads the fields back as UTC.
        /// </summary>
        public LC4CurrentDateTimeField() : this(DateTime.UtcNow) { }

        public DateTime DateAndTime
        {
            get
            {
                // The result is always marked UTC. An invalid word, such as month 0, makes the
                // DateTime constructor throw.
                return new DateTime(_year.Value + 2000, _month.Value, _day.Value,
                                    _hours.Value, _minutes.Value, _seconds.Value, DateTimeKind.Utc);
            }
            set
            {
                // The value's Kind is ignored, so a local time is stored unchanged and later read
                // back as UTC.
                _year.Value = (ushort)(value.Year - 2000);
                _month.Value = (ushort)value.Month;
                _day.Value = (ushort)value.Day;
                _hours.Value = (ushort)value.Hour;
                _minutes.Value = (ushort)value.Minute;
                _seconds.Value = (ushort)value.Second;
            }
        }

        public byte[] ByteData
        {
            get
            {
                uint offset = 0;
                // Twelve bytes hold the six two-byte words, packed in the same order as _fieldList
                // but without using it.
                var buffer = new byte[12];
                _year.Pack(buffer,ref offset);
                _month.Pack(buffer, ref offset);
                _day.Pack(buffer, ref offset);
                _hours.Pack(buffer,ref offset);
                _minutes.Pack(buffer, ref offset);
                _seconds.Pack(buffer, ref offset);
                return buffer;
            }
        }
    }

    public class LC4_GageOrThermTypesData : LC4CtrlRegDataBase
    {
        public ushort[] SensorTypes { get { return _gageOrThermType1_32.Value; } }
        public SensorGroupTypes SensorGroup { get { return _sensorGroup; } }

        public const uint RegisterCount = 32;
        protected readonly Uint16ArrayDataField _gageOrThermType1_32;  // in single reply
        /// <summary>
        /// Not in _fieldList, so it only labels the block and is never packed or unpacked.
        /// </summary>
        protected SensorGroupTypes _sensorGroup;

        public LC4_GageOrThermTypesData(SensorGroupTypes type)
        {
            _sensorGroup = type;
            _gageOrThermType1_32 = new Uint16ArrayDataField(new ushort[RegisterCount]);
            _fieldList = new List<IDataField> {_gageOrThermType1_32};
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < _gageOrThermType1_32.Value.Length; i++)
            {
                if (i > 0)
                    sb.Append(",");
                // The values {3, 7} produce " 0: 3 ,  1: 7 ".
                sb.Append(String.Format(" {0}: {1} ", i, _gageOrThermType1_32.Value[i]));
            }
            return sb.ToString();
        }
    }


    public class LC4_ChanGageOffsetsCfgData : LC4CtrlRegDataBase
    {
        public float[] GageOffsets { get { return _gageOffset1_32.Value; } }

        /// <summary>
        /// 64 registers hold 32 floats of two registers each, hence RegisterCount/2.
        /// </summary>
        public const uint RegisterCount = 64;
        protected readonly FloatArrayDataField _gageOffset1_32; // float in single reply

        public LC4_ChanGageOffsetsCfgData()
        {
            _gageOffset1_32 = new FloatArrayDataField(new float[RegisterCount/2], Int32ByteOrder.BigEndian);
            _fieldList = new List<IDataField> { _gageOffset1_32 };
        }

        public override string ToString()
        {
            return "";
        }
    }

    /// <summary>
    /// Gage Factors Array from LC4 - a default is required for devices other than I/O devices.
    /// </summary>
    public class LC4_ChanGageFactorsCfgData : LC4CtrlRegDataBase
    {
        public float[] GageFactors { get { return _gageFactor1_32.Value; } }

        public const uint RegisterCount = 64;
        protected readonly FloatArrayDataField _gageFactor1_32; // float in single reply

        /// <summary>
        /// A null array yields 32 zeros; the 1.0 padding applies only to a non-null array of the
        /// wrong length.
        /// </summary>
        public LC4_ChanGageFactorsCfgData() : this(null)
        {
        }
        public LC4_ChanGageFactorsCfgData(float[] values)
        {
            _gageFactor1_32 = new FloatArrayDataField(AlignArrayLength(values, 1f), Int32ByteOrder.BigEndian);
            _fieldList = new List<IDataField> { _gageFactor1_32 };
        }

        private float[] AlignArrayLength(float[] vals, float defVal)
        {
            if (vals == null)
                return new float[RegisterCount/2];
            // An array of exactly 32 is returned as is, not copied.
            if (vals.Length == RegisterCount/2)
                return vals;
            // A longer array keeps only its first 32 values. A shorter one, such as 3 values,
            // keeps those 3 followed by 29 entries of defVal.
            var newVals = new List<float>((int)RegisterCount/2);
            // only copy as many as will fit - but pad with 1.0 if it's too small for max possible channels
            for (int i = 0; i < RegisterCount/2; i++)  
            {
                try
                {
                    newVals.Add(vals[i]);
                }
                catch (IndexOutOfRangeException)
                {
                    newVals.Add(defVal);
                }
            }
            return newVals.ToArray();
        }

        public override string ToString()
        {
            return "";
        }
    }

}
