/*
 * Decodes one logger array record. Each record holds a timestamp (year since 2000, day of year,
 * seconds), a signed battery count, a packed host temperature word, and per-type numbers of
 * _vwReadings floats and thermistor words. The constructor sizes the readings from the
 * GarveVioLC4Proxy tables for the logger type and interleaves them after the five fixed fields.
 * UnPack then walks that field list with one shared offset, keeping a copy of the input buffer so
 * a bad timestamp can be reported with its raw bytes. The getters turn the raw words into volts,
 * degrees C and a UTC time, and report marked-missing readings as null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using GarveVio.LC4.Proxy.DataFieldTypes;
using Agent.Core.SensorNetworks;
using ProtocolHelper.DataFieldTypes;

namespace GarveVio.LC4.Proxy.StorageClasses
{
    //LC4Raw_Data communication struct
    public class LC4ArrayData : IDataField, ILCArrayData
    {
        private Guid _hostId;
        private readonly ushort _arrayNum;
        private readonly UInt16DataField _year = new UInt16DataField(true);
        private readonly UInt16DataField _julianDay = new UInt16DataField(true);
        private readonly UInt32DataField _seconds = new UInt32DataField(true);
        private readonly Int16DataField _battery = new Int16DataField(true);
        private readonly FloatArrayDataField[] _vwReadings;
        private readonly UInt16DataField[] _thermistorReadings;
        private readonly UInt16DataField _LC4Temperature = new UInt16DataField(true);
        private List<IDataField> _fieldList;
        /// <summary>
        /// Chooses which voltage getter returns a value: true gives the aux voltage, false gives
        /// the battery voltage.
        /// </summary>
        private readonly bool is12V;

        /// <summary>
        /// Copy of the whole buffer last passed to UnPack, used only in the timestamp error
        /// message.
        /// </summary>
        private byte[] rawBytes;
        /// <summary>
        /// Bit pattern of -0.0. GetReading must compare bits because -0.0 == 0.0 is true under
        /// ordinary comparison.
        /// </summary>
        private static readonly long NegativeZero = BitConverter.DoubleToInt64Bits(-0.0);

        public LC4ArrayData(Guid hostId, uint serNum, LC4LoggerType type, ushort arrayNum, bool is12V)
        {
            _hostId = hostId;
            SerialNumber = serNum;
            Length = 0;
            _arrayNum = arrayNum;
            this.is12V = is12V;

            int numSensors = GarveVioLC4Proxy.NumSensors[type];
            var numThermistors = GarveVioLC4Proxy.NumThermistors[type];

            var vals = new List<FloatArrayDataField>(numSensors);
            for (int i = 0; i < numSensors; i++)
            {
                // Each reading is its own one-element big-endian float field, so it can sit
                // between thermistor fields in the list.
                vals.Add(new FloatArrayDataField(new float[1], Int32ByteOrder.BigEndian));
            }
            _vwReadings = vals.ToArray();

            var thermistors = new List<UInt16DataField>(numThermistors);
            for (int i = 0; i < numThermistors; i++)
            {
                thermistors.Add(new UInt16DataField(true));
            }
            _thermistorReadings = thermistors.ToArray();

            // The five fixed fields come first, in this order, ahead of every reading.
            _fieldList = new List<IDataField>
                 { _year, _julianDay, _seconds, _battery, _LC4Temperature };
            // With 3 sensors and 2 thermistors the tail is vw0, th0, vw1, th1, vw2. Once the
            // shorter set runs out, the longer one continues alone.
            int num = Math.Max(numSensors, numThermistors);
            for (int i = 0; i < num; i++)
            {
                if (i < numSensors)
                    _fieldList.Add(_vwReadings[i]);
                if (i < numThermistors)
                    _fieldList.Add(_thermistorReadings[i]);
            }

            // The record size comes from the per-type table rather than from summing the field
            // sizes.
            Length = (uint)GarveVioLC4Proxy.ArrayInfoByType[type].NumberOfBytes;
        }
      
        public ushort ArrayNum
        {
            get { return _arrayNum; }
        }

        /// <summary>
        /// Returns UTC Date Time
        /// </summary>
        /// <returns></returns>
        public DateTime GetReadingDateTimeUtc()
        {
            try
            {
                // Day 1 is 1 January, so year word N, day 32 and seconds 3600 give 1 February at
                // 01:00 UTC of year 2000 + N.
                var date = new DateTime(_year.Value + 2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                date = date.AddDays(_julianDay.Value - 1);
                date = date.AddSeconds(_seconds.Value);
                return date;
            }
            catch (Exception ex)
            {
                // An out-of-range part makes DateTime throw, for example a year word above 7999.
                // The rethrown message adds the decoded parts and the raw buffer.
                var message = string.Format("LC4ArrayData GetReadingDateTimeUtc: exception {0}\n", ex.Message);
                message += string.Format("Array: '{0}', Year: '{1}', JulianDay: '{2}', Seconds '{3}'\n",
                    _arrayNum, _year.Value, _julianDay.Value, _seconds.Value);
                message += "Raw bytes: ";
                foreach (var rawByte in rawBytes)
                {
                    // Hex without padding, so the byte 0x0A prints as " a".
                    message += string.Format(" {0:x}", rawByte);
                }
                throw new ApplicationException(message);
            }

        }
       

        public uint SerialNumber { get; private set; }

        public bool BigEndian { get; set; }

        public uint Length { get; private set; }

        /// <summary>
        /// Get the Battery voltage.
        /// </summary>
        /// <returns></returns>
        public float? GetBatteryVoltage()
        {
            if (is12V)
                return null;
            // Example: a count of 1000 gives 1000 × 0.00061035156 × 4.554 ≈ 2.78 V.
            return GetVoltage(4.554F);
        }

        /// <summary>
        /// Get the aux (not the system) voltage - if the LC is configured for aux power.
        /// </summary>
        /// <returns></returns>
        public float? GetAuxBatteryVoltage()
        {
            if (!is12V)
                return null;
            // The aux reading uses the same count with a larger scale factor, so 1000 gives about
            // 5.53 V.
            return GetVoltage(9.065f);
        }

        public float? GetHostTemperatureC()
        {
            return ConvertLC4Temperature(_LC4Temperature.Value);
        }

        public int NumReadings()
        {
            return _vwReadings.Length;
        }

        public int NumThermistors()
        {
            return _thermistorReadings.Length;
        }

        public float? GetReading(int i)
        {
            // A stored -0.0 is treated as missing and becomes null, while a real 0.0 is returned.
            // The index must be below NumReadings().
            var result = _vwReadings[i].Value[0];
            if (BitConverter.DoubleToInt64Bits(result) == NegativeZero) // -0.0
            {
                return null;
            }
            return result;
        }

        public float? GetThermistorC(int i)
        {
            // The index must be below NumThermistors(). See ConvertThermistor for when this
            // returns null.
            return ConvertThermistor(_thermistorReadings[i].Value);
        }

        public LCDataReading GetLCDataReading(Guid hostId)
        {
            return new LC4DataReading(hostId, this);
        }

        public List<IDataField> FieldList
        {
            get { return _fieldList; }
            set { _fieldList = value; }
        }

        public void Pack(byte[] array, ref uint offset)
        {
            throw new NotImplementedException();
        }

        public void UnPack(byte[] array, ref uint offset)
        {
            // copy the raw bytes first - in case we need to log them in case of failure
            rawBytes = new byte[array.Length];
            // The whole buffer is copied, not just this record's slice, and the copy is made
            // before decoding so it exists if decoding or the timestamp fails.
            array.CopyTo(rawBytes, 0);

            // The offset is passed by ref through every field in list order, so field order
            // decides which bytes each field receives.
            foreach (IDataField field in _fieldList)
            {
                field.UnPack(array, ref offset);
            }
        }

        public override string ToString()
        {
            var text = new StringBuilder();
            // This calls GetReadingDateTimeUtc, so an invalid timestamp makes ToString throw as
            // well.
            text.Append(GetReadingDateTimeUtc().ToString("MM/dd/yyyy HH:mm:ss")).Append(", ");
            // When is12V is set this appends nothing before "V", because a null float? appends as
            // empty.
            text.Append(GetBatteryVoltage()).Append("V, ");
            var hostTemp = GetHostTemperatureC().HasValue
                               ? GetHostTemperatureC().Value.ToString(CultureInfo.InvariantCulture)
                               : "<unknown>";
            text.Append(hostTemp).Append("C, ");
            text.Append("[ ");
            for (int i = 0; i < _vwReadings.Length; i++)
            {
                text.Append(_vwReadings[i].Value[0]);
                text.Append(i < (_vwReadings.Length - 1) ? ", " : " ");
            }
            text.Append("], ");

            text.Append("[ ");
            for (int i = 0; i < _thermistorReadings.Length; i++)
            {
                text.Append(ConvertLC4Temperature(_thermistorReadings[i].Value)).Append("C");
                text.Append(i < (_thermistorReadings.Length - 1) ? ", " : " ");
            }
            text.Append("], ");


            return text.ToString();
        }

        private float GetVoltage(float factor)
        {
            // Math.Abs makes a negative signed count give the same voltage as its positive
            // counterpart.
            return Math.Abs(_battery.Value * (0.00061035156F * factor));
        }

        /// <summary>
        /// Converts the LC4 temperature from an integer into a float value. Return the value in C.
        /// </summary>
        /// <param name="reading">reading</param>
        /// <returns>degrees C</returns>
        internal static float ConvertLC4Temperature(ushort reading)
        {
            // Bits 14–8 hold whole degrees, bit 15 the sign, and bits 7–6 quarter degrees, which
            // are added after the sign is applied. So 0x1940 gives 25.25 and 0x9940 gives -25 +
            // 0.25 = -24.75.
            var number = (reading & 0x7F00) >> 8;
            var signed = ((reading & 0x8000) > 0) ? -1F : 1F;
            var quart = (reading & 0x00C0) >> 6;
            return (number * signed) + (quart * .25F);
        }

        /// <summary>
        /// Converts thermistors into float values. Return the value in C.
        /// </summary>
        /// <param name="reading">the value to convert to a temperature value</param>
        /// <returns>degrees C, or null if the sign bit is set and the temperature is 0</returns>
        internal static float? ConvertThermistor(ushort reading)
        {
            // Bits 7–1 hold whole degrees, bit 0 the sign, and bits 15–12 tenths, which are added
            // after the sign is applied. Bits 11–8 are ignored. So 0x5032 gives 25.5 and 0x5033
            // gives -24.5.
            var num = (((reading & 0xFE) >> 1));
            var s = (reading & 0x01);

            float ret = num;
            bool negative = s != 0;
            if (negative)
            {
                ret = -ret;
            }
            ret += (reading >> 12 & 0xF) / 10F;
            // The sign bit with a zero result returns null, for example 0x0001. The word 0x0000
            // returns 0.
            if (!negative || ret != 0)
            {
                return ret;
            }
            return null;
        }

    }
}
