/*
 * Writes a list of data series to a comma-separated export file with four header lines, followed
 * by one row per distinct sample time. Each row holds the formatted time, a running record number
 * and one value cell per series. In append mode, the existing file's header lines, last record
 * number and last timestamp are all read before the writer opens, so numbering continues and times
 * already written are skipped. CompareFileHeaders lines up the new columns with the file's columns
 * by inserting placeholder series into the caller's list, or throws when new columns would be
 * added. Each sample is removed from its series' History once it has been written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Agent.Common.TypeExtensions;
using Agent.Core.Logging;
using GarveVio.Api.MultiChannelReadings;
using Microsoft.VisualBasic.FileIO;


using Agent.Core.Misc;

namespace Agent.GeoNet.ExportWriter
{
    public class GeoNetExportWriter
    {
        private const string ClassName = "Agent.GeoNet.ExportWriter.GeoNetExportWriter";
        public const int InitialNumberOfFields = 2; // timestamp and record
        private readonly bool appendFile;
        private readonly bool quoted;

        public DateTime Start { get; set; }
        public DateTime Stop { get; set; }
        public string filePath { get; set; }

        private readonly string networkTimezoneId; // this is the selected portal time zone id

        /// <summary>
        /// quoted selects the header builder, the number format, the form of empty cells and
        /// whether ParseLine strips quotes; networkTimezoneId converts every sample time before it
        /// is compared and written.
        /// </summary>
        public GeoNetExportWriter(bool quoted, string path, bool appendFile, DateTime start, DateTime stop,string networkTimezoneId )
        {
            this.appendFile = appendFile;

            Start = start;
            Stop = stop;
            filePath = path;
            this.quoted = quoted;
            this.networkTimezoneId = networkTimezoneId;
        }

        public DateTime LastRecordDateTime()
        {
            // Only the first field of the last line is read. If the file ends in a header line or
            // a blank line, DateTime.Parse throws FormatException, and every time is treated as
            // new.
            if (File.Exists(filePath))
            {
                try
                {
                    // get the timestamp of the last line of the file
                    return DateTime.Parse(File.ReadLines(filePath).Last().Split(',')[0].Trim('"').Trim(Convert.ToChar("\"")))
                        .AddSeconds(1);
                }
                catch (InvalidOperationException)
                {
                    // An empty file makes Last() throw InvalidOperationException, so every time
                    // counts as new.
                    return DateTime.MinValue;
                }
                catch (FormatException)
                {
                    return DateTime.MinValue;
                }
            }
            return DateTime.MinValue;

        }

        public void WriteDataFile(List<DataSeries> seriesList)
        {
            // When no series has any time, the method returns before the file is opened, so not
            // even headers are written.
            var times = GetDataTimes(seriesList);
            if (!times.Any())
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Debug, ClassName, "No data to export");
                return;
            }

            string[] newHeader =quoted? BuildFileHeaderQCSV(seriesList): BuildFileHeaderPlain(seriesList);
            // Without append, four null lines make CompareFileHeaders report no match, so the
            // headers are written into the truncated file.
            string[] existingHeader = appendFile ? ReadFileHeaders() : new string[4];
            // Example: if the last line's second field is 41, the first row written here gets 42.
            int recordNumber = appendFile ? LastRecordNumber() : 0;

            DateTime lastDateTime = appendFile ? LastRecordDateTime() : DateTime.MinValue;

            // The ranges are taken from the list as passed in, before CompareFileHeaders may
            // insert placeholder series into it.
            var seriesDateRanges = GetSeriesDateRanges(seriesList);
            using (StreamWriter filestream = new StreamWriter(filePath, appendFile))
            {

                // A throw here happens before anything is written, so an existing file keeps its
                // content.
                var existingMatch = CompareFileHeaders(newHeader, existingHeader, seriesList);
                if (!existingMatch)
                {
                    foreach (string headerline in newHeader)
                    {
                        filestream.WriteLine(headerline);
                    }
                }
                foreach (DateTime o in times)
                {
                    // This converted time is both written and compared with lastDateTime, which
                    // was parsed from converted times written earlier.
                    DateTime datetime = PortalTimeZoneUtil.UtctoTZ(o, PortalTimeZoneUtil.ReturnPortalTimezone(networkTimezoneId));
                    // LastRecordDateTime adds one second, so a time equal to the last written
                    // second is also skipped.
                    if (datetime <= lastDateTime) continue;

                    try
                    {
                        // The record number is incremented before the values are formatted, so a
                        // row that fails later in the try leaves a gap in the numbering.
                        string newline = quoted
                                             ? String.Format("\"{0:yyyy-MM-dd HH:mm:ss}\",{1},", datetime, ++recordNumber)
                                             : String.Format("{0:yyyy-MM-dd HH:mm:ss},{1},", datetime, ++recordNumber);
                        foreach (var series in seriesList)
                        {
                            // don't expect any missing values in the series list,
                            Tuple<DateTime, DateTime> dateRange;
                            // The cell is left empty when the Id has no range, the history is
                            // empty, or this time lies outside the first-to-last sample span for
                            // that Id; this branch writes a quoted empty cell in both modes.
                            if (!seriesDateRanges.TryGetValue(series.Id, out dateRange) ||
                                !series.History.Any() ||
                                o > dateRange.Item2 ||
                                o < dateRange.Item1)
                            {
                                // no data for this beacon/channel at all
                                newline += "\"\",";
                                continue;
                            }
                            // there should be no missing data in the datesamples history
                            var datum = series.History.FirstOrDefault(o1 => o1.TimeStamp == o);

                            // A missing sample or a null value gives an empty cell: "\"\"," in
                            // quoted mode and "," in plain mode.
                            if (datum == null || !datum.Data.HasValue)
                            {
                                
                                newline += quoted ? "\"\"," : ",";
                                // Removing each used sample shrinks the history searched for later
                                // times, and it also changes the caller's series objects.
                                series.History.Remove(datum);
                                continue;
                            }


                            // Example: 2 display places is raised to 3, giving format "0.000", so
                            // 1.5 is written as "1.500"; 5 places gives "0.00000"; no value
                            // defaults to 3.
                            int decimalPlaces = series.Descriptor.DisplayDecimalPlaces.HasValue ? series.Descriptor.DisplayDecimalPlaces.Value : 3;
                            decimalPlaces = Math.Max(decimalPlaces, 3);
                            string decimalPlacesString = "0." + new string('0', decimalPlaces);
                            var point = "";
                            if (quoted)
                            {
                                // Quoted mode formats with the current culture, so the decimal
                                // separator may be a comma; the quotes keep it inside one field.
                                point = ((double)datum.Data).ToString(decimalPlacesString);
                                point = "\"" + point + "\"";
                            }
                            else
                                point = ((double)datum.Data).ToString(decimalPlacesString, CultureInfo.InvariantCulture); // to force '.' as decimal points and avoiding excel locale conversion

                            newline += point + ",";
                            series.History.Remove(datum);
                        }
                        // TrimEnd removes every trailing comma, so in plain mode empty cells at
                        // the end of the row disappear as well.
                        filestream.WriteLine(newline.TrimEnd(','));
                    }
                    catch (Exception ex)
                    {
                        // Only this row is skipped; the loop goes on with the next time.
                        ApplicationLog.UseGlobalLogger(new LogEntry(MessageLevel.Error, ClassName, ex.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Maps each series Id to its earliest and latest sample time. A series with no history
        /// maps to MinValue..MaxValue. Duplicate Ids merge to the widest span, for example
        /// 10:00–11:00 and 10:30–12:00 give 10:00–12:00.
        /// </summary>
        private Dictionary<long, Tuple<DateTime,DateTime>> GetSeriesDateRanges(List<DataSeries> seriesList)
        {
            var dic = new Dictionary<long, Tuple<DateTime, DateTime>>();
            foreach (var oSeries in seriesList)
            {
                var earliestTime = DateTime.MinValue;
                var latestTime = DateTime.MaxValue;

                if (oSeries.History.Any())
                {
                    earliestTime = oSeries.History.Min(p => p.TimeStamp);
                    latestTime = oSeries.History.Max(p => p.TimeStamp);
                }
                Tuple<DateTime, DateTime> value;
                if (dic.TryGetValue(oSeries.Id, out value))
                {
                    value = new Tuple<DateTime, DateTime>(value.Item1 < earliestTime ? value.Item1 : earliestTime,
                                                          value.Item2 > latestTime ? value.Item2 : latestTime);
                }
                else
                    value = new Tuple<DateTime, DateTime>(earliestTime, latestTime);
                dic[oSeries.Id] = value;
            }
            return dic;

        }

        // cannot be sure that each assigned sensor has samples at each data time, so have to generate the list
        // of all distinct data times, then write in order

        private List<DateTime> GetDataTimes(List<DataSeries> seriesList)
        {
            // The set merges times shared by several series into one row; the result is ordered by
            // GetJavascriptTicks.
            HashSet<DateTime> datesSet = new HashSet<DateTime>();
            foreach (var o in seriesList)
            {
                datesSet.UnionWith(o.Times);
            }
            return datesSet.OrderBy(o => o.GetJavascriptTicks()).ToList();
        }

        /// <summary>
        /// Reads the second field of the last line as the record number. Any failure gives 0, so
        /// numbering restarts at 1; for example, a file holding only headers yields "RECORD", which
        /// does not parse.
        /// </summary>
        private int LastRecordNumber()
        {
            if (!File.Exists(filePath)) return 0;

            try
            {
                return Int32.Parse(File.ReadLines(filePath).Last().Split(',')[1].Trim('"').Trim(Convert.ToChar("\"")));
            }
            catch (Exception)
            {
                return 0;
            }

        }

        /// <summary>
        /// Lines beyond the end of a short file stay null. A null first line means a new or empty
        /// file; any later null line makes CompareFileHeaders throw.
        /// </summary>
        private string[] ReadFileHeaders()
        {
            string[] existingHeader = new string[4];
            if (File.Exists(filePath))
            {
                using (StreamReader file = new StreamReader(filePath))
                {
                    existingHeader[0] = file.ReadLine();
                    existingHeader[1] = file.ReadLine();
                    existingHeader[2] = file.ReadLine();
                    existingHeader[3] = file.ReadLine();
                }
            }
            return existingHeader;
        }

        /// <summary>
        /// Only the name line (index 1) and the units line (index 3) are compared. True means rows
        /// can be appended without writing headers again.
        /// </summary>
        private bool CompareFileHeaders(string[] newHeader, string[] existingHeader, List<DataSeries> seriesList)
        {
            // null series present, so new file perhaps
            if (existingHeader[0] == null)
            {
                //File doesn't exist yet
                return false;
            }
            if (existingHeader.Length != newHeader.Length ||
                existingHeader.Any(h => h == null))
            {
                //need to create a new file
                throw new ApplicationException("new file definition: different number of header lines");
            }
            var existingFields = ParseLine(existingHeader[1]);
            var newFields = ParseLine(newHeader[1]);
            var existingUnits = ParseLine(existingHeader[3]);
            var newUnits = ParseLine(newHeader[3]);

            CompareFields(existingFields, newFields, existingUnits, newUnits, seriesList);

            return true;

        }

        /// <summary>
        /// Splits one header line on commas; enclosing quotes are stripped only when quoted is set,
        /// matching how the line was built.
        /// </summary>
        private string[] ParseLine(string line)
        {
            TextFieldParser parser = new TextFieldParser(new StringReader(line))
                {
                    HasFieldsEnclosedInQuotes = quoted,
                    Delimiters = new[] { "," }
                };
            return parser.ReadFields();
        }

        /// <summary>
        /// Walks the file's columns against the new ones. Each mismatch in name or unit inserts a
        /// placeholder series at the file column's position minus the two leading fields. Example:
        /// file columns T,R,A,B,C and new T,R,A,C put a placeholder at list index 1, giving A,
        /// placeholder, C.
        /// </summary>
        public static void CompareFields(string[] existingFields, string[] newFields, string[] existingUnits,
                                          string[] newUnits, List<DataSeries> seriesList)
        {

            // use the lists of unique ids to determine the difference in content. Also compare the units
            int newFieldsIndex = 0;
            int i = 0;
            for (; i < existingFields.Length && newFieldsIndex < newFields.Length; i++)
            {

                if (existingFields[i] != newFields[newFieldsIndex] || existingUnits[i] != newUnits[newFieldsIndex])
                {
                    // differences in length, so we need to insert a null into the list. This does at least allow
                    // us to keep the export if the config is changed
                    seriesList.Insert(i - InitialNumberOfFields, new DataSeries(null));
                }
                else
                {
                    newFieldsIndex++;
                }
            }

            // Unmatched new columns remain, for example file T,R,A against new T,R,A,B, so the
            // file cannot be extended.
            if (newFieldsIndex < newFields.Length)
            {
                // new fields are present, so create a new file
                throw new ApplicationException("new export file definition: new fields");
            }
            // need to do this for any missing fields at the end
            for (; i < existingFields.Length; i++)
            {
                // File columns left over after every new column matched get placeholders, so rows
                // keep the file's column count.
                seriesList.Insert(i - InitialNumberOfFields, new DataSeries(null));
            }

        }


        private string[] BuildFileHeaderPlain(IEnumerable<DataSeries> seriesList)
        {
            // The lone "," in the units line splits into two empty fields, so it passes
            // CheckHeaderFieldConstant.
            string[] header = { "TOA5,GEONET", "TIMESTAMP,RECORD", "TS,RN", "," };
            CheckHeaderFieldConstant(header);
            foreach (var o in seriesList)
            {
                header[0] += ",";
                header[1] += "," + o.NodeSerialNumber + "_" + o.Descriptor.DisplayName;
                header[2] += ",";
                header[3] += "," + o.Descriptor.Units;
            }
            return header;
        }
        /// <summary>
        /// Same four lines as BuildFileHeaderPlain, with every cell wrapped in quotes.
        /// </summary>
        private string[] BuildFileHeaderQCSV(IEnumerable<DataSeries> seriesList)
        {
            string[] header = { "\"TOA5\",\"GEONET\"", "\"TIMESTAMP\",\"RECORD\"", "\"TS\",\"RN\"", "\"\",\"\"" };
            CheckHeaderFieldConstant(header);
            foreach (var o in seriesList)
            {
                header[0] += ",\"\"";

                header[1] += ",\"" + o.NodeSerialNumber + "_" + o.Descriptor.DisplayName + "\"";
                header[2] += ",\"\"";
                header[3] += ",\"" + o.Descriptor.Units + "\"";
            }
            return header;
        }

        /// <summary>
        /// The placeholder offset in CompareFields relies on each base header line splitting into
        /// exactly InitialNumberOfFields comma-separated parts; this runs before any series columns
        /// are appended.
        /// </summary>
        private void CheckHeaderFieldConstant(string[] headers)
        {
            // just ensuring that if the list builder changes, the header fields are still correct
            foreach (string header in headers)
            {
                if (header.Split(',').Length != InitialNumberOfFields)
                {
                    throw new ApplicationException("GeoNetExportService: InitialNumberOfFields constant is incorrect");
                }
            }
        }

    }
}
