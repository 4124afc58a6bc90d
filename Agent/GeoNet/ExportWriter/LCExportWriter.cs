using System;
using System.Collections.Generic;
using System.IO;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using Agent.Core.Logging;
using System.Linq;
using Agent.Core.SensorNetworks;
using Agent.Core.Misc;
using Agent.GeoNet.LC4;

namespace Agent.GeoNet.ExportWriter
{
	/// <summary>
	/// Writes one delimited row per distinct timestamp across all series; in append mode only
	/// records newer than the file's last row are meant to be written, via Start.
	/// </summary>
	public class LCExportWriter
	{
		private const String ThisClassName = "LCExportWriter";
		private readonly String projectName;
		private readonly ISensorHostInfo host;
		private readonly Int32 scanIntervalSeconds;
		private readonly Boolean exportMetaData;
		private readonly Boolean exportHeaders;
		private readonly bool exportQuotes;
		private readonly LCExportService.FileFormat exportFileFormat;
		private readonly LCExportService.DateFormat exportDateFormat;
		private readonly LCExportService.TimeFormat exportTimeFormat;
		private readonly String exportFieldSeparator;
		private readonly String filePath;
		private const String firstMetaField = "Workspace:";
		private const String firstHeaderField = "Logger Name";

		public DateTime Start { get; set; }
		public DateTime Stop { get; set; }

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="projectName">desired projectName to be written in meta data</param>
		/// <param name="host">host of nodes whose data to write</param>
		/// <param name="scanIntervalSeconds">global sensor scan rate in seconds</param>
		/// <param name="exportMetaData">export meta data?</param>
		/// <param name="exportHeaders">export column header row?</param>
		/// <param name="filePath">file to write to, if it does not exist, full headers are written</param>
		/// <param name="append">if file exists, determines whether to append data or not</param>
		public LCExportWriter(String projectName, ISensorHostInfo host, Int32 scanIntervalSeconds, Boolean exportMetaData, Boolean exportHeaders, LCExportService.FileFormat exportFileFormat,
			LCExportService.DateFormat exportDateFormat, LCExportService.TimeFormat exportTimeFormat, String exportFieldSeparator, bool exportQuotes, String filePath, Boolean append)
		{
			this.projectName = projectName;
			this.host = host;
			this.scanIntervalSeconds = scanIntervalSeconds;
			this.exportMetaData = exportMetaData;
			this.exportHeaders = exportHeaders;
			this.exportFileFormat = exportFileFormat;
			this.exportDateFormat = exportDateFormat;
			this.exportTimeFormat = exportTimeFormat;
			this.exportFieldSeparator = exportFieldSeparator;
			this.exportQuotes = exportQuotes;
			this.filePath = filePath;

			// if exporting as VDV, remove metadata & headers
			if (this.exportFileFormat == LCExportService.FileFormat.VDV)
			{
				// VDV data files carry neither metadata nor a header row; the column list goes to
				// a separate .txt file written after the data instead.
				this.exportHeaders = this.exportMetaData = false;
			}

			// Start and Stop default to the full DateTime range, so a new file or a non-append run
			// takes every record.
			Start = DateTime.MinValue;
			Stop = DateTime.MaxValue;
			// check if file exists; determines outputting
			if (File.Exists(filePath) && append)
			{
				// start time is the most recent date time in the export file
				Start = LastRecordDateTime().AddSeconds(1);
			}
		}

		/// <summary>
		/// Validate export file, especially for incremental/background operation; output header if file not exists
		/// </summary>
		/// <returns>"is valid to write"?</returns>
		public Boolean ValidateFile(List<DataSeries> seriesList)
		{
			// Building the expected metadata and header here with the same settings used for
			// writing lets ValidateFileInternal compare them line by line against the file.
			List<String> metaData = BuildMetaData(seriesList);
			String header = BuildHeader(seriesList);
			return ValidateFileInternal(metaData, header);
		}

		/// <summary>
		/// Write data csv file with columns in the order of seriesList
		/// </summary>
		/// <param name="seriesList">list of DataSeries to write</param>
		public void WriteDataFile(List<DataSeries> seriesList)
		{
			// create meta data, file header
			List<String> metaData = BuildMetaData(seriesList);
			// Both are built even when the file exists; they are only written when the file is
			// new, so appending never repeats metadata or header.
			String header = BuildHeader(seriesList);

			// check if file exists; determines outputting
			Boolean fileExists = File.Exists(filePath);

			// open file for appending
			using (var sw = new StreamWriter(filePath, true))
			{
				// if file was just created
				if (!fileExists)
				{
					if (exportMetaData)
					{
						// output metadata
						foreach (String m in metaData)
						{
							sw.WriteLine(m);
						}
					}

					// start with header row
					if (exportHeaders)
						sw.WriteLine(header);
				}

				// data writer maintains a pointer to next record to be written for each data series
				DataWriter dataWriter = new DataWriter(sw, host, exportDateFormat, exportTimeFormat, exportFieldSeparator, exportQuotes, seriesList);

				// write data records until no more to write
				dataWriter.WriteReadings();
			}

			// The column list is rewritten after every data write so it always matches the current
			// series order.
			if (exportFileFormat == LCExportService.FileFormat.VDV)
			{
				WriteVDVHeaderFile(seriesList);
			}
		}

		/// <summary>
		/// Returns metadata string
		/// </summary>
		/// <param name="seriesList">list of DataSeries</param>
		/// <returns>string for meta data</returns>
		private List<String> BuildMetaData(List<DataSeries> seriesList)
		{
			List<String> metaData = new List<String>();

			if (exportMetaData)
			{
				metaData.Add("Workspace:none");
				metaData.Add("Project:" + projectName);
				metaData.Add(String.Format("Scan Interval:{0}", scanIntervalSeconds));
				// Lines 2 and 3 (scan interval and collection date) change between runs, so
				// ValidateFileInternal skips them when comparing.
				metaData.Add("Collection Date:" + FirstDate(seriesList));
				Int32 readingSeriesCount = seriesList.Count(s => s.Descriptor.Id == global::GarveVio.Api.SeriesDescriptors.Calculation.Reading);
				Int32 thermistorSeriesCount = seriesList.Count(s => s.Descriptor.Id == global::GarveVio.Api.SeriesDescriptors.Calculation.Therm);
				// The sensor count is the larger of the accelerometer and thermistor series
				// counts, not their sum; for example 12 accelerometers and 4 thermistors give 12.
				metaData.Add(String.Format("Number of Sensors:{0}", Math.Max(readingSeriesCount, thermistorSeriesCount)));
			}

			return metaData;
		}

		/// <summary>
		/// Returns header string
		/// </summary>
		/// <param name="seriesList">list of DataSeries</param>
		/// <returns>string for header</returns>
		private String BuildHeader(List<DataSeries> seriesList)
		{
			return String.Join(exportFieldSeparator, GetHeaderFields(seriesList));
		}

		/// <summary>
		/// Retrieve a list of all header fields; used for both normal and VDV format exports.
		/// </summary>
		/// <param name="seriesList">list of DataSeries</param>
		/// <returns>list of header fields</returns>
		private List<String> GetHeaderFields(List<DataSeries> seriesList)
		{
			List<String> fields = new List<String>()
					{
						firstHeaderField
					};

			// always create array with date/time
			if (exportDateFormat == LCExportService.DateFormat.ISO)
				fields.Add("Timestamp");
			else
				fields.Add("Year");

			// SERIAL and SERIAL_X use one combined day-number column after Year; the other formats
			// split date and time into separate columns.
			if (exportDateFormat == LCExportService.DateFormat.SERIAL)
			{
				fields.Add("Date and Time");
			}
			else if (exportDateFormat == LCExportService.DateFormat.SERIAL_X)
			{
				fields.Add("Excel Date and Time");
			}
			else if (exportDateFormat == LCExportService.DateFormat.YEAR_DOY)
			{
				fields.AddRange(new[] { "Julian Day" });
			}
			else if (exportDateFormat == LCExportService.DateFormat.YEAR_MON_DAY)
			{
				fields.AddRange(new[] { "Month", "Day" });
			}
			else if (exportDateFormat != LCExportService.DateFormat.ISO)
			{
				throw new ApplicationException(String.Format("LCExportWriter BuildHeader: unknown date format '{0}'", exportDateFormat));
			}
			// This condition must match the one in GetDateTimeFields and ParseRecordDateTime, or
			// header columns, data columns and parsed positions fall out of step.
			if (exportDateFormat != LCExportService.DateFormat.SERIAL && exportDateFormat != LCExportService.DateFormat.SERIAL_X && exportDateFormat != LCExportService.DateFormat.ISO)
			{
				if (exportTimeFormat == LCExportService.TimeFormat.HHCommaMM)
				{
					fields.AddRange(new[] { "Hour", "Minute" });
				}
				else if (exportTimeFormat == LCExportService.TimeFormat.HHMM)
				{
					fields.Add("Hours and Minutes");
				}
				else
				{
					throw new ApplicationException(String.Format("LCExportWriter BuildHeader: unknown time format '{0}'", exportTimeFormat));
				}
				fields.Add("Seconds");
			}

			// These three columns line up with NodeIndices in DataWriter (Pressure,
			// HostBatteryLevel, TemperatureC), written with 2 decimals.
			fields.AddRange(new[] { "Battery Voltage(v)", "Aux Battery Voltage(v)", "Internal Temp(C)" });

			// create header fields for each sensor
			AddFieldsOfType(seriesList, global::GarveVio.Api.SeriesDescriptors.Calculation.Reading, fields);
			AddFieldsOfType(seriesList, global::GarveVio.Api.SeriesDescriptors.Calculation.Therm, fields);

			// Array is always the last column, matching the ArrayIndex value DataWriter appends at
			// the end of each row.
			fields.Add("Array");
			for (Int32 i = 0; i < fields.Count; i++)
			{
				// Quoting is applied here so the header compares equal to the first line of a file
				// written with the same quoting setting.
				fields[i] = LCExportWriter.HandleQuoting(fields[i], exportQuotes);
			}

			return fields;
		}

		/// <summary>
		/// If exportQuotes is true, add quotes to field (inside and outside value)
		/// </summary>
		/// <param name="field">string whose value to put in quotes</param>
		/// <param name="exportQuotes">export quotes?</param>
		/// <returns>string inside quotes, if exportQuotes is true</returns>
		public static String HandleQuoting(String field, Boolean exportQuotes)
		{
			String quote = "\"";
			if (exportQuotes)
			{
				// Embedded quotes are doubled before wrapping; for example a"b becomes "a""b".
				field = field.Replace(quote, quote + quote);
				field = quote + field + quote;
			}
			return field;
		}

		/// <summary>
		/// Add header fields for all DataSeries of given type, with type name plus channel number; add units
		/// </summary>
		/// <param name="seriesList">list of DataSeries from which to gather headers</param>
		/// <param name="type">type to gather headers from</param>
		/// <param name="fields">list of fields to add header to</param>
		private void AddFieldsOfType(List<DataSeries> seriesList, global::GarveVio.Api.SeriesDescriptors.Calculation type, List<String> fields)
		{
			foreach (DataSeries s in seriesList)
			{
				if (s.Descriptor.Id == type)
				{
					// remove the degrees from the unit strings
					String unit = s.Descriptor.Units.ToDisplayString().Replace("°", "");
					fields.Add(s.Descriptor.DisplayName + " (" + unit + ")");
				}
			}
		}

		/// <summary>
		/// Write VDV header file that specifies the columns order in the data file.
		/// </summary>
		/// <param name="seriesList">the list of series to be written from</param>
		private void WriteVDVHeaderFile(List<DataSeries> seriesList)
		{
			List<String> validColumns = GetHeaderFields(seriesList);
			// Replaces an extension of up to three characters with .txt; for example data.csv
			// becomes data.txt. With no dot, the path is unchanged and no column file is written,
			// so the data file is never overwritten.
			String headerFilePath = System.Text.RegularExpressions.Regex.Replace(filePath, @"\..?.?.?$", ".txt");
			if (headerFilePath != filePath)
			{
				using (var sw = new StreamWriter(headerFilePath, false))
				{
					for (int i = 0; i < validColumns.Count; i++)
					{
						sw.WriteLine(String.Format("{0}:{1}", i + 1, validColumns[i]));
					}
				}
			}
		}

		/// <summary>
		/// Returns true if the existing (if any) file and its metadata and a header record and that file have
		/// valid consistency with the system configuration. If file exists & not valid, it's renamed.
		/// </summary>
		/// <param name="metaData">expected meta data lines</param>
		/// <param name="header">expected column header row string</param>
		/// <returns>true if file exists & valid, or file does not exist</returns>
		private Boolean ValidateFileInternal(List<String> metaData, String header)
		{
			// if file not exist yet, don't rename
			if (!File.Exists(filePath)) return true;

			bool fileValid = true;
			try
			{
				// open file and verify metaData or detect header by looking for firstField
				using (var sr = new StreamReader(filePath))
				{
					for (Int32 i = 0; i < metaData.Count; i++)
					{
						String line = sr.ReadLine();
						// Index 2 is the scan interval and index 3 the collection date; both may
						// differ from the file and are not compared.
						if (i != 2 && i != 3 && metaData[i] != line)
						{
							// meta data doesn't match; file isn't valid
							fileValid = false;
							break;
						}
					}

					// valid so far? check header
					if (fileValid && exportHeaders)
					{
						// When exportHeaders is false, no header line is read and the next line is
						// checked as data instead.
						fileValid = sr.ReadLine() == header;
					}

					// no headers? if first field of data line is startField we detected a header, not currently supported
					if (fileValid)
					{
						String firstline = sr.ReadLine();
						if (firstline != null)
						{
							// A metadata or header line found where data should start means the
							// file was written with other settings, so it is treated as invalid.
							if (firstline.StartsWith(firstMetaField) || firstline.StartsWith(firstHeaderField))
							{
								fileValid = false;
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				ApplicationLog.UseGlobalLogger(new LogEntry(MessageLevel.Exception, ThisClassName, "Exception in ValidateFile: '" + e.Message + "'"));
				fileValid = false;
			}

			// if file not valid, rename old file
			if (!fileValid)
			{
				// The file is renamed out of the way, so the next write starts a new file from the
				// earliest record. For example data.csv becomes data.csv.20240101120000.bad using
				// the local time.
				Start = DateTime.MinValue;
				File.Move(filePath, string.Format("{0}.{1:yyyyMMddHHmmss}.bad", filePath, DateTime.Now));
			}
			return fileValid;
		}

		/// <summary>
		/// Returns latest date time out of existing file
		/// </summary>
		/// <returns>date time of the last record, or DateTime.MinValue if none</returns>
		private DateTime LastRecordDateTime()
		{
			using (var sr = new StreamReader(filePath))
			{
				String prevLine = null;
				String line;
				while ((line = sr.ReadLine()) != null)
				{
					prevLine = line;
				}
				// A header as the last line means there is no data yet; it is detected by its
				// "Battery Voltage" column name.
				return (prevLine != null && !prevLine.Contains("Battery Voltage")) ? ParseRecordDateTime(prevLine) : DateTime.MinValue;
			}
		}

		/// <summary>
		/// Parse date time out of string line
		/// </summary>
		/// <param name="line">data record line</param>
		/// <returns>record date time in UTC, or DateTime.MinValue if not parsable</returns>
		private DateTime ParseRecordDateTime(String line)
		{
			try
			{
				// create list of tokens
				var token = exportFieldSeparator;
				if (exportQuotes)
				{
					// With quoting, fields are split on quote-separator-quote, leaving a stray
					// quote only on the first and last tokens, which are stripped next.
					token = "\"" + token + "\"";
				}
				String[] tokens = line.Split(new String[] { token }, StringSplitOptions.None);
				if (exportQuotes)
				{
					tokens[0] = tokens[0].Replace("\"", "");
					tokens[tokens.Length - 1] = tokens[tokens.Length - 1].Replace("\"", "");
				}

				Int32 i = 1; // skip the first token (name, serial number, etc.)
				DateTime dateTime;
				switch (exportDateFormat)
				{
					case LCExportService.DateFormat.SERIAL:
						dateTime = new DateTime(1900, 1, 1);
						// The serial day count is in token 2, after the name and year.
						dateTime = dateTime.AddDays(Double.Parse(tokens[2]));
						break;
					case LCExportService.DateFormat.SERIAL_X:
						dateTime = new DateTime(1900, 1, 1);
						// SERIAL_X counts from two days before 1900-01-01, matching the -2 day
						// offset in GetDateTimeFields.
						dateTime = dateTime.AddDays(Double.Parse(tokens[2]) - 2.0);
						break;
					case LCExportService.DateFormat.YEAR_DOY:
						dateTime = new DateTime(Int32.Parse(tokens[i++]), 1, 1);
						dateTime = dateTime.AddDays(Int32.Parse(tokens[i++]) - 1);
						break;
					case LCExportService.DateFormat.YEAR_MON_DAY:
						dateTime = new DateTime(Int32.Parse(tokens[i++]), 1, 1);
						dateTime = dateTime.AddMonths((Int32.Parse(tokens[i++]) - 1));
						dateTime = dateTime.AddDays((Int32.Parse(tokens[i++]) - 1));
						break;
					case LCExportService.DateFormat.ISO:
						dateTime = DateTime.Parse(tokens[i]);
						break;
					default:
						throw new ApplicationException("LCExportWriter ParseRecordDateTime: unknown date format '" + exportDateFormat + "'");
				}

				if (exportDateFormat != LCExportService.DateFormat.SERIAL && exportDateFormat != LCExportService.DateFormat.SERIAL_X && exportDateFormat != LCExportService.DateFormat.ISO)
				{
					switch (exportTimeFormat)
					{
						case LCExportService.TimeFormat.HHCommaMM:
							int hours = Int32.Parse(tokens[i++]);
							int mins = Int32.Parse(tokens[i++]);
							int secs = Int32.Parse(tokens[i]);
							dateTime = dateTime.AddHours(hours).AddMinutes(mins).AddSeconds(secs);
							break;
						case LCExportService.TimeFormat.HHMM:
							int stamp = Int32.Parse(tokens[i++]);
							// HHMM packs hour and minute into one number; for example 1437 gives
							// 14 hours and 37 minutes.
							hours = stamp / 100;
							mins = stamp % 100;
							secs = Int32.Parse(tokens[i]);
							dateTime = dateTime.AddHours(hours).AddMinutes(mins).AddSeconds(secs);
							break;
						default:
							throw new ApplicationException("LCExportWriter ParseRecordDateTime: unknown time format '" + exportTimeFormat + "'");
					}
				}
				// Written times are local (WriteRecordAndAdvance calls ToLocalTime), so the parsed
				// value is converted back to UTC to compare with data timestamps.
				return dateTime.ToUniversalTime();
			}
			catch (ApplicationException) { /* just pass it along */ throw; }
			catch (Exception e)
			{
				ApplicationLog.UseGlobalLogger(new LogEntry(MessageLevel.Exception, ThisClassName, String.Format("ParseRecordDateTime exception: '{0}'.  Date format '{1}'. Time format '{2}'. 'Line '{3}'", e.Message, exportDateFormat, exportTimeFormat, line)));
			}
			// An unparsable last line gives MinValue, so the caller's Start becomes MinValue plus
			// one second and no records are filtered out.
			return DateTime.MinValue;
		}

		/// <summary>
		/// return string of first date, if any (BB/LineCheck csv file) from a data series list
		/// </summary>
		/// <param name="seriesList">the data series list</param>
		/// <returns>first date plus time as local time string</returns>
		String FirstDate(List<DataSeries> seriesList)
		{
			DateTime min = DateTime.MaxValue;
			foreach (var series in seriesList)
			{
				var dp = series.History.FirstOrDefault();
				if (dp != null && dp.TimeStamp < min)
				{
					min = dp.TimeStamp;
				}
			}
			// An empty string means no series had any data point.
			if (min == DateTime.MaxValue) return "";

			min = min.ToLocalTime();
			if (exportDateFormat == LCExportService.DateFormat.YEAR_DOY)
			{
				String year = min.ToString("yyyy");
				// Day of year is zero-padded to three digits; for example 5 February 2024 gives
				// "2024036 hh:mm:ss".
				String doy = min.DayOfYear.ToString("000");
				String time = min.ToString("HH:mm:ss");
				return year + doy + " " + time;
			}
			else
			{
				return min.ToString("yyyy-MM-dd HH:mm:ss");
			}
		}

		/// <summary>
		/// inner class for utilities to manage reading out data sets in time order
		/// converting and adding them to csv output string
		/// </summary>
		private class DataWriter
		{
			private readonly StreamWriter sw;
			private readonly ISensorHostInfo host;
			private readonly LCExportService.DateFormat exportDateFormat;
			private readonly LCExportService.TimeFormat exportTimeFormat;
			private readonly String exportFieldSeparator;
			private readonly bool exportQuotes;
			private readonly List<DataSeries> seriesList;
			private readonly Int32 ArrayIndex;
			private readonly List<Int32> ReadingIndices;
			private readonly List<Int32> ThermistorIndices;
			/// <summary>
			/// Holds the single-instance node series indices; a missing one is kept as -1 and
			/// written as an empty column so the row matches the header.
			/// </summary>
			private List<Int32> NodeIndices = new List<Int32>();

			/// <summary>
			/// DataWriter constructor
			/// </summary>
			/// <param name="sw">writer of the output file</param>
			/// <param name="host">host of node; need nums of loggers, sensors-per-logger, thermistors-per-logger</param>
			/// <param name="exportDateFormat">the date format</param>
			/// <param name="exportTimeFormat">the time format</param>
			/// <param name="exportFieldSeparator">separator between fields</param>
			/// <param name="exportQuotes">export quotes?</param>
			/// <param name="seriesList">list of DataSeries to write</param>
			public DataWriter(StreamWriter sw, ISensorHostInfo host, LCExportService.DateFormat exportDateFormat,
				LCExportService.TimeFormat exportTimeFormat, String exportFieldSeparator, bool exportQuotes, List<DataSeries> seriesList)
			{
				this.sw = sw;
				this.host = host;
				this.exportDateFormat = exportDateFormat;
				this.exportTimeFormat = exportTimeFormat;
				this.exportFieldSeparator = exportFieldSeparator;
				this.exportQuotes = exportQuotes;
				this.seriesList = seriesList;

				AddNodeIndex(global::GarveVio.Api.SeriesDescriptors.Calculation.Battery);
				AddNodeIndex(global::GarveVio.Api.SeriesDescriptors.Calculation.AuxBat);
				AddNodeIndex(global::GarveVio.Api.SeriesDescriptors.Calculation.NodeTemp);

				// array must be present
				ArrayIndex = GetSensorIndex(global::GarveVio.Api.SeriesDescriptors.Calculation.ArrayNumber);
				// The array series is required because each row ends with its value.
				if (ArrayIndex < 0)
				{
					throw new ApplicationException("LCExportWriter DataWriter: array number not found in list of dataseries");
				}
				ReadingIndices = GetSensorIndices(global::GarveVio.Api.SeriesDescriptors.Calculation.Reading);
				ThermistorIndices = GetSensorIndices(global::GarveVio.Api.SeriesDescriptors.Calculation.Therm);

				// check for any unknown ids
				if ((NodeIndices.Count(n => n >= 0) + ReadingIndices.Count + ThermistorIndices.Count + 1) != seriesList.Count)
				{
					throw new ApplicationException("LCExportWriter DataWriter(): number of fields to be written <> number of datasets");
				}
			}

			/// <summary>
			/// add node index for consistency check & data advancement for single sensor of given type
			/// </summary>
			/// <param name="c">type</param>
			private void AddNodeIndex(global::GarveVio.Api.SeriesDescriptors.Calculation c)
			{
				NodeIndices.Add(GetSensorIndex(c));
			}

			/// <summary>
			/// return index of the one data series of given type, or -1 if none
			/// </summary>
			/// <param name="type">type of sensor</param>
			/// <returns>index of single data series for this type</returns>
			private Int32 GetSensorIndex(global::GarveVio.Api.SeriesDescriptors.Calculation type)
			{
				List<Int32> indices = GetSensorIndices(type);
				if (indices.Count != 1)
				{
					// Zero or several matches both count as not found.
					return -1;
				}
				return indices[0];
			}

			/// <summary>
			/// return list of indices of data sets of given type
			/// </summary>
			/// <param name="type">type of sensor</param>
			/// <returns>indices of data series of this type</returns>
			private List<Int32> GetSensorIndices(global::GarveVio.Api.SeriesDescriptors.Calculation type)
			{
				List<Int32> indices = new List<Int32>();

				// get a list of series of given type
				var returnIndices = from i in Enumerable.Range(0, seriesList.Count)
									where seriesList[i].Descriptor.Id == type
									select i;
				indices.AddRange(returnIndices);
				return indices;
			}

			/// <summary>
			/// direct the writing of data lines into csv file
			/// </summary>
			public void WriteReadings()
			{
				// get a corresponding list of iterators to datapoint lists
				IEnumerator<DataPoint>[] enumerators = GetDataPointEnumerators();

				// find the earliest data point from the enumerator pointers
				DateTime currentTime = GetMinimumDataPoint(enumerators);

				// while any data clusters left
				while (currentTime < DateTime.MaxValue)
				{
					// output line
					WriteRecordAndAdvance(currentTime, enumerators);

					// advance to next earliest data point from the enumerator pointers
					DateTime nextTime = GetMinimumDataPoint(enumerators);

					// assert that the new time is different than the old
					if (nextTime <= currentTime)
					{
						// Each row must advance at least one enumerator; if the minimum did not
						// move forward, the loop would never end.
						throw new ApplicationException(String.Format("LCExportWriter WriteReadings: minimum time did not change at time {0}", nextTime));
					}
					currentTime = nextTime;
				}
			}

			/// <summary>
			/// return list of iterators, one for each data series
			/// </summary>
			/// <returns>the list of iterators</returns>
			private IEnumerator<DataPoint>[] GetDataPointEnumerators()
			{
				List<IEnumerator<DataPoint>> enumerators = new List<IEnumerator<DataPoint>>();
				foreach (DataSeries series in seriesList)
				{
					var enumerator = series.History.GetEnumerator();
					// Each enumerator is positioned on its first point; with an empty history,
					// Current stays null, and GetMinimumDataPoint skips null.
					enumerator.MoveNext();
					enumerators.Add(enumerator);
				}
				return enumerators.ToArray();
			}

			/// <summary>
			/// returns minimum time out of the list of data series time enumerators; could be DateTime.Max
			/// </summary>
			/// <param name="enumerators">list of data enumerators</param>
			/// <returns>minimum data point time out of all enumerators</returns>
			private DateTime GetMinimumDataPoint(IEnumerator<DataPoint>[] enumerators)
			{
				DateTime minimum = DateTime.MaxValue;
				foreach (IEnumerator<DataPoint> e in enumerators)
				{
					// A null Current marks a series with no more points; when every Current is
					// null, the result is MaxValue, which ends WriteReadings.
					if (e.Current != null && e.Current.TimeStamp < minimum)
					{
						minimum = e.Current.TimeStamp;
					}
				}
				return minimum;
			}

			/// <summary>
			/// get data line out of next earliest data point for each series, and advance each one that matches
			/// </summary>
			/// <param name="currentTime">the time of data point to out into line</param>
			/// <param name="enumerators">the data point time list iterators</param>
			private void WriteRecordAndAdvance(DateTime currentTime, System.Collections.Generic.IEnumerator<DataPoint>[] enumerators)
			{
				List<String> fieldList = new List<String>();

				// create row; first output host name
				fieldList.Add(host.Name);

				// add date and time - convert UTC to local time for printed values
				fieldList.AddRange(GetDateTimeFields(currentTime.ToLocalTime()));

				// add sensors to row if somebody has advanced its datapoint
				fieldList.AddRange(GetSensorValuesAndAdvance(currentTime, enumerators, NodeIndices, 2));
				fieldList.AddRange(GetSensorValuesAndAdvance(currentTime, enumerators, ReadingIndices, 3));
				fieldList.AddRange(GetSensorValuesAndAdvance(currentTime, enumerators, ThermistorIndices, 2));

				// add array to end of field list
				fieldList.AddRange(GetSensorValuesAndAdvance(currentTime, enumerators, new List<Int32>() { ArrayIndex }, 0));
			
				// escape quotes
				for (Int32 i = 0; i < fieldList.Count; i++)
				{
					fieldList[i] = LCExportWriter.HandleQuoting(fieldList[i], exportQuotes);
				}

				// join into a csv record and output
				sw.WriteLine(string.Join(exportFieldSeparator, fieldList));
			}

			/// <summary>
			/// the date time strings according to date and time format enums
			/// </summary>
			/// <param name="nextTime">the data point time</param>
			/// <returns>list of time strings</returns>
			private List<String> GetDateTimeFields(DateTime nextTime)
			{
				List<String> dateTimeFields = new List<String>();

				if (exportDateFormat == LCExportService.DateFormat.ISO)
				{
					dateTimeFields.Add(String.Format("{0:yyyy-MM-dd HH:mm:ss}", nextTime));
					return dateTimeFields;
				}

				dateTimeFields.Add(nextTime.Year.ToString());

				Int32 dayOffset = (exportDateFormat == LCExportService.DateFormat.SERIAL_X) ? -2 : 0;

				DateTime serialDateEpoch = new DateTime(1900, 1, 1).AddDays(dayOffset);
				if (exportDateFormat == LCExportService.DateFormat.SERIAL || exportDateFormat == LCExportService.DateFormat.SERIAL_X)
				{
					TimeSpan days = nextTime.Subtract(serialDateEpoch);
					// Fractional days since the epoch, to six decimals, which is about 0.09-second
					// resolution.
					dateTimeFields.Add(String.Format("{0:F6}", days.TotalDays));
				}
				else if (exportDateFormat == LCExportService.DateFormat.YEAR_DOY)
				{
					dateTimeFields.Add(nextTime.DayOfYear.ToString());
				}
				else if (exportDateFormat == LCExportService.DateFormat.YEAR_MON_DAY)
				{
					dateTimeFields.Add(nextTime.Month.ToString());
					dateTimeFields.Add(nextTime.Day.ToString());
				}
				else
				{
					throw new ApplicationException(String.Format("LCExportWriter GetDateTimeFields: unknown date format '{0}'", exportDateFormat));
				}
				if (exportDateFormat != LCExportService.DateFormat.SERIAL && exportDateFormat != LCExportService.DateFormat.SERIAL_X)
				{
					if (exportTimeFormat == LCExportService.TimeFormat.HHMM)
					{
						// HHMM writes hour and minute packed, such as 14:07 as "1407", then
						// seconds in a separate column.
						dateTimeFields.Add(String.Format("{0:D2}{1:D2}", nextTime.Hour, nextTime.Minute));
						dateTimeFields.Add(String.Format("{0:D2}", nextTime.Second));
					}
					else if (exportTimeFormat == LCExportService.TimeFormat.HHCommaMM)
					{
						dateTimeFields.Add(String.Format("{0:D2}", nextTime.Hour));
						dateTimeFields.Add(String.Format("{0:D2}", nextTime.Minute));
						dateTimeFields.Add(String.Format("{0:D2}", nextTime.Second));
					}
					else
					{
						throw new ApplicationException(String.Format("LCExportWriter GetDateTimeFields: unknown time format '{0}'", exportTimeFormat));
					}
				}

				return dateTimeFields;
			}

			/// <summary>
			/// get the value string of the given indices and datapoint time into line
			/// and advance the datapoint iterator of such values that match the time
			/// </summary>
			/// <param name="time">the datapoint time to look for</param>
			/// <param name="enumerators">the collection of data point iterators</param>
			/// <param name="indices">the indices of data series to find</param>
			/// <param name="digits">the number of digits to show for value</param>
			/// <returns>list of value strings, empty where no value at this time</returns>
			private List<String> GetSensorValuesAndAdvance(DateTime time, System.Collections.Generic.IEnumerator<DataPoint>[] enumerators,
				List<Int32> indices, Int32 digits)
			{
				List<String> values = new List<String>();
				foreach (Int32 idx in indices)
				{
					String value = "";
					if (idx >= 0)
					{
						DataPoint point = enumerators[idx].Current;
						// Only series that have a point at this exact time give a value and
						// advance; the rest give an empty field and wait for a later row.
						if (point != null && point.TimeStamp == time)
						{
							value = point.Data.HasValue ? (point.Data.Value.ToString("F" + digits) ?? "") : "";

							// advance this data series
							enumerators[idx].MoveNext();
						}
					}
					values.Add(value);
				}
				return values;
			}
		}
	}
}
