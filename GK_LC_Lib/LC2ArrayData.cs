/*
 * Parses one comma-separated logger record into read-only values: an optional id, a date and time
 * in one of several field layouts converted to UTC, a battery voltage, a logger temperature, one
 * vibrating-wire value per channel, one thermistor value per channel and an optional trailing
 * array number. The constructor reads these fields in that fixed order with a single running
 * index, so where each section starts depends on the layouts chosen before it. Accessors expose
 * the parsed values, and GetLCDataReading copies them into an LC2DataReading.
 */
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GK_LC_Lib
{
    public class LC2ArrayData : ILCArrayData
    {
        #region Class Data
        private const string className = nameof(LC2ArrayData);

        /// <summary>
        /// Stays 0 when no array number is passed and no field remains after the thermistors.
        /// </summary>
        private readonly ushort _arrayNum;              // local array number (loop counter)

        private readonly string _id;                    // copied from incoming AgentDataArray
        private readonly DateTime _readingDateTimeUtc;


        private readonly float _batVolts;               // copied from incoming AgentDataArray
        private readonly float _loggerTemp;             // copied from incoming AgentDataArray

        private readonly List<float?> _vwReadings;
        private readonly List<float?> _thermistorReadings;
        #endregion

        #region Public interface

        #region Interface to IAgentData
        public ushort ArrayNum => _arrayNum;

        /// <summary>
        /// No serial number is parsed from the record, so every instance reports uint.MaxValue.
        /// </summary>
        public uint SerialNumber { get; } = uint.MaxValue;

        public string Id => _id;

        public DateTime GetReadingDateTimeUtc() => _readingDateTimeUtc;

        /// <summary>
        /// One voltage field feeds both battery getters. Values below 9 are reported here as the
        /// main battery, so 3.6 gives 3.6 here and null from GetAuxBatteryVoltage.
        /// </summary>
        public float? GetBatteryVoltage()
        {
            if (_batVolts < 9)
                return _batVolts;
            return null;
        }

        /// <summary>
        /// This is the complement of GetBatteryVoltage. A value of 9 volts or more, such as 12.1,
        /// is reported as the auxiliary battery, and the main battery then reads null.
        /// </summary>
        public float? GetAuxBatteryVoltage()
        {
            if (_batVolts >= 9)
                return _batVolts;
            return null;
        }

        public float? GetHostTemperatureC() => _loggerTemp;
        #endregion

        #region reading accessors

        public int NumReadings() => _vwReadings.Count;

        public int NumThermistors() => _thermistorReadings.Count;

        public float? GetReading(int i) => _vwReadings[i];
        public float? GetThermistorC(int i) => _thermistorReadings[i];
        #endregion

        /// <summary>
        /// The returned reading is a copy of this array's values at call time, tagged with the
        /// given hostId.
        /// </summary>
        public LCDataReading GetLCDataReading(Guid hostId) => new LC2DataReading(hostId, this);

        public LC2ArrayData(string arrayAsString, DateFormat.Type incomingDateFormat, 
            TimeFormat.Type incomingTimeFormat, bool hasId, UInt16 channelCount, UInt16? arrayNum = null)
        {
            int fieldIx = 0;
            int readingIx = 0;

            // array will have 4 separate parts--before the readings, readings, before the temperatures, temperatures
            var incomingFields = arrayAsString.Split(',');
            _vwReadings = new List<float?>();
            _thermistorReadings = new List<float?>();

            try
            {
                _id = null;

                if(hasId)
                {
                    _id = incomingFields[0];
                    fieldIx = 1;
                }

                DateTime readingTime;     // Normally local, not UTC

                switch(incomingDateFormat)
                {
                    // Reads a year field and then a day-of-year field. The date starts at January
                    // 1 of that year and adds the day minus 1, so day 1 stays on January 1 and day
                    // 32 lands 31 days later.
                    case DateFormat.Type.yyyy_ddd:
                        readingTime = new DateTime(int.Parse(incomingFields[fieldIx++]), 1, 1,
                            0, 0, 0, DateTimeKind.Local);
                        readingTime = readingTime.AddDays(int.Parse(incomingFields[fieldIx++]) - 1);
                        break;
                    case DateFormat.Type.yyyy_MM_dd:
                        readingTime = new DateTime(
                            int.Parse(incomingFields[fieldIx++]),     // year
                            int.Parse(incomingFields[fieldIx++]),     // month
                            int.Parse(incomingFields[fieldIx++]));    // day
                        break;
                    case DateFormat.Type.MMDDYY:
                        // MMdd then yyyy, as LogviewImporter.FixDataLine splits an archive date
                        readingTime = new DateTime(int.Parse(incomingFields[fieldIx + 1]),
                            int.Parse(incomingFields[fieldIx].Substring(0, 2)), int.Parse(incomingFields[fieldIx].Substring(2)));
                        // Both the MMdd field and the year field were read by index, so they are
                        // skipped together here. A field of "1207" gives month 12 and day 7.
                        fieldIx += 2;
                        break;
                    default:
                        throw new ApplicationException(string.Format("AgentDataArray CreateArray: unknown date format '{0}'", incomingDateFormat));
                }

                // add time pieces
                switch(incomingTimeFormat)
                {
                    case TimeFormat.Type.HHMMSS:
                        // first field contains HHMM
                        readingTime = readingTime.AddHours(int.Parse(incomingFields[fieldIx].Substring(0, 2)));
                        // The HHMM field is consumed only after its minutes are read. For example,
                        // "1430" adds 14 hours and 30 minutes, and the next field holds the
                        // seconds.
                        readingTime = readingTime.AddMinutes(int.Parse(incomingFields[fieldIx++].Substring(2)));
                        readingTime = readingTime.AddSeconds(int.Parse(incomingFields[fieldIx++]));
                        break;
                    case TimeFormat.Type.HH_MM_SS:
                        readingTime = readingTime.AddHours(int.Parse(incomingFields[fieldIx++]));
                        readingTime = readingTime.AddMinutes(int.Parse(incomingFields[fieldIx++]));
                        readingTime = readingTime.AddSeconds(int.Parse(incomingFields[fieldIx++]));
                        break;
                    default:
                        throw new ApplicationException(string.Format("AgentDataArray CreateArray: unknown time format '{0}'", incomingTimeFormat));
                }

                // Only yyyy_ddd builds a Local-kind date. The other layouts give Unspecified kind,
                // which ToUniversalTime also treats as local time.
                _readingDateTimeUtc = readingTime.ToUniversalTime();              // convert to UTC

                _batVolts = float.Parse(incomingFields[fieldIx++], CultureInfo.InvariantCulture);
                _loggerTemp = float.Parse(incomingFields[fieldIx++], CultureInfo.InvariantCulture);

                // This requires fieldIx + 2 × channelCount to be no more than the field count. For
                // example, with no id, yyyy_ddd and HHMMSS use six fields through the temperature,
                // so 4 channels need at least 14 fields, and a 15th field is read as the array
                // number.
                if(fieldIx + channelCount * 2 >= incomingFields.Length + 1)
                    throw new ApplicationException("Array has too few fields");

                for(;readingIx < channelCount; readingIx++)
                {
                    try
                    {
                        // A value that does not parse, or that is at or below -999990, is stored
                        // as null instead of failing the record. The list therefore keeps one
                        // entry per channel, so indexes line up with channels.
                        float? tempReading = float.Parse(incomingFields[fieldIx++], CultureInfo.InvariantCulture);
                        if(tempReading <= -999990)
                            tempReading = null;
                        _vwReadings.Add(tempReading);
                    }
                    catch(FormatException)
                    {
                        _vwReadings.Add(null);
                    }
                }

                for(readingIx = 0; readingIx < channelCount; readingIx++)
                {
                    try
                    {
                        float? tempReading = float.Parse(incomingFields[fieldIx++], CultureInfo.InvariantCulture);
                        // Thermistor values use a different cutoff: anything at or below -90 is
                        // stored as null.
                        if(tempReading <= -90)
                            tempReading = null;
                        _thermistorReadings.Add(tempReading);
                    }
                    catch(FormatException)
                    {
                        _thermistorReadings.Add(null);
                    }
                }

                
                // An explicit arrayNum overrides any trailing field. The trailing field is parsed
                // without the lenient handling above, so a bad value there fails the whole record.
                if(arrayNum != null)
                    _arrayNum = (ushort)arrayNum;
                else if(fieldIx < incomingFields.Length)
                    _arrayNum = ushort.Parse(incomingFields[fieldIx]);
            }
            catch(Exception x)
            {
                // Any other failure, such as a bad date, a bad voltage or an unknown format, is
                // logged with the full record text and rethrown, so no partly built instance is
                // returned.
                ApplicationLog.UseGlobalLogger(MessageLevel.Error, className,
                    $"Exception while processing array.  Message '{x}'.  Array: '{arrayAsString}'");
                throw;
            }
        }

        /// <summary>
        /// When the main battery is null (9 volts or more), the voltage prints as blank before the
        /// "V", and null readings print as empty entries.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(GetReadingDateTimeUtc().ToString("MM/dd/yyyy HH:mm:ss")).Append(", ");
            sb.Append(GetBatteryVoltage()).Append("V, ");
            float? temp = GetHostTemperatureC();
            string tempString = temp != null ? ((float) temp).ToString(CultureInfo.InvariantCulture) : "<unknown>";
            sb.Append(tempString).Append("C, ");

            sb.Append("[ ");
            for(int i = 0; i < _vwReadings.Count; i++)
            {
                sb.Append(_vwReadings[i]);
                sb.Append(i < _vwReadings.Count - 1 ? ", " : " ");
            }
            sb.Append("], ");

            sb.Append("[ ");
            for(int i = 0; i < _thermistorReadings.Count; i++)
            {
                sb.Append(_thermistorReadings[i]).Append("C");
                sb.Append(i < _thermistorReadings.Count - 1 ? ", " : " ");
            }
            sb.Append("], ");

            return sb.ToString();
        }
        #endregion
    }
}
