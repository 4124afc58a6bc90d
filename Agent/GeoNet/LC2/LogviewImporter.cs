using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using Agent.Common;
using Agent.Core;
using Agent.Core.Logging;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.General;
using Agent.GeoNet.LC4;
using static Agent.GeoNet.LC4.LCExportService;
using GarveVio.Api;
using GK_LC_Lib;

namespace Agent.GeoNet.LC2
{
    public class LogviewImporter
    {
        /// <summary>
        /// Source name passed to the global logger by ReadData. Other methods pass the literal
        /// class name instead.
        /// </summary>
        private static string thisClassName = "LogviewImporter";

        // Maps Logview model names to Agent structures
        private static readonly Dictionary<string, string> MapDeviceTypes =
            new Dictionary<string, string> {
                { "LC2", DeviceType.LC2.ToString() },
                { "LC2x4", DeviceType.LC2x4.ToString() },
                { "LC2x16", DeviceType.LC2x16.ToString() }
            };

        /// <summary>
        /// Maps Logview separator names to the characters used for export. SeparatorChar falls back
        /// to a comma for any name not listed here.
        /// </summary>
        private static readonly Dictionary<string, string> ExportSeparators =
            new Dictionary<string, string> {
                { "Comma", ","}, 
                { "Semicolon", ";"}, 
                { "Tab", "\t"}
            };

        /// <summary>
        /// ImportedLC2s contains the host info from the import
        /// </summary>
        public List<ImportedLC2> ImportedLC2s { 
            // Rebuilt at the start of each ImportFromFile call. It holds only the loggers actually
            // imported, not those skipped as duplicates, and UpdateSensors and ReadData look hosts
            // up only in this list.
            get; private set; 
        }

        /// <summary>
        /// Logger ids from the project's .proj entry. It is null when the archive has none, and
        /// then every .logger entry is accepted; an empty list accepts none.
        /// </summary>
        public List<string> LC2IdsInProject;
        
        /// <summary>
        /// LC2 Element value tracking for settings application
        /// </summary>
        private bool connSerial;
        /// <summary>
        /// The values below are collected while one .logger or .gage file is read and combined once
        /// it ends. ReadLCEntry and ReadSensorEntry reset them, so nothing carries over between
        /// entries.
        /// </summary>
        private string comport;
        private string networkIp;
        private string networkPort;
        private string dateFormat;
        private bool exportOrdinalDate;
        private bool sensorTempZeroInF;

        /// <summary>
        /// Imports from a Logview project file (.lctz)
        /// </summary>
        public string ImportFromFile(string path, Guid projectId, string connection, uint baudRate, IDownloadRepository downloadRepository,
            ISensorHostInfoRepository hostRepository, IGeonetSensorInfoRepository sensorRepository,
            IGeoNetSeriesAssignmentInfoRepository assignmentRepository, ISensorHostReadingRepository readingRepository)
        {
            // Counts loggers skipped because a host with the same LC2 id already exists. It is
            // reported in the result message.
            int matchingHostCount = 0;
            string warnings = "";

            ImportedLC2s = new List<ImportedLC2>();

            // Opens the archive once just to validate it, so an unreadable file fails with a
            // readable ApplicationException before any repository is touched.
            CheckZipFile(path);

            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Read))
            {
                LC2IdsInProject = GetLC2IDsInProject(zip);

                // Import a hostinfo and sensors for each .logger file
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Matches entries whose name ends in "logger" (.logger files). Each one
                    // describes one data logger.
                    if (Regex.Match(entry.Name, ".logger$").Success)
                    {
                        ImportedLC2 importedLC2;
                        // Any failure while reading one logger, for example an unknown model name
                        // in MapLC2Element, only adds a warning and skips that logger; the rest of
                        // the import continues.
                        try {
                            importedLC2 = ReadLCEntry(projectId, entry);
                        } catch(Exception) {
                            warnings = warnings + " Could not read .logger file " + entry.FullName + ".";
                            continue;
                        }

                        // A non-blank connection argument overrides the connection rebuilt from
                        // the file. The baud rate argument always replaces the value read from
                        // connDirectBaudRate.
                        importedLC2.HostInfo.Connection = string.IsNullOrWhiteSpace(connection)
                                ? importedLC2.HostInfo.Connection
                                : connection;
                        importedLC2.HostInfo.BaudRate = baudRate;

                        // Note: we use the same device type for both LC2 and LC4 hosts
                        bool LC2WithSameIdFoundInDB = hostRepository.GetAllButDeletedHostInfos()
                            .Where(h => h.HostType == HostType.LC2.ToString())
                            .Any(h => ((LCSensorHostInfo)h).Lc2Id == importedLC2.HostInfo.Lc2Id);

                        // Duplicates are counted and never added to ImportedLC2s, so their .gage
                        // and .dat entries are later skipped too.
                        if (LC2WithSameIdFoundInDB) {
                            matchingHostCount++;
                        } else if (LC2IdsInProject == null || LC2IdsInProject.Contains(importedLC2.HostInfo.Lc2Id)) {
                            // The host is stored before its default sensors are created, and both
                            // exist before UpdateSensors and ReadData run below.
                            ImportedLC2s.Add(importedLC2);
                            hostRepository.UpsertHostInfo(importedLC2.HostInfo);
                            importedLC2.Sensors = SensorCreator.CreateDefaultSensors(importedLC2.HostInfo, sensorRepository, assignmentRepository);
                        }
                    }
                }

                // Update the sensors for each "sensorIndex" file
                UpdateSensors(zip, sensorRepository);

                // Import data (must have host id and sensors at this point)
                ReadData(zip, downloadRepository, sensorRepository, readingRepository, assignmentRepository);
            }

            // Example: two imported and one skipped gives "Imported 2 LC2s from Logview.   Skipped
            // 1 LC2s that had previously been imported…". Warnings are appended at the end, each
            // with a leading space.
            string imported = ImportedLC2s.Count == 1 ? "LC2" : "LC2s";
            string matchingMessage = "";
            if(matchingHostCount > 0) {
                matchingMessage = String.Format("  Skipped {0} LC2s that had previously been imported into Agent (matching LC2 id found in database).", matchingHostCount);
            }

            return String.Format("Imported {0} {1} from Logview. {2}{3}", ImportedLC2s.Count, imported, matchingMessage, warnings);
        }

        /// <summary>
        /// Updates sensor properties using the individual "sensorIndex" files
        /// The "zeroed" files from LogView do not have enough information to
        /// properly set values, so we use the individual sensor index files
        /// to specify the settings of each sensor.
        /// </summary>
        private void UpdateSensors(ZipArchive zip, IGeonetSensorInfoRepository sensorRepository)
        {
            // Runs after all hosts exist, because each .gage file is matched to a host through the
            // sensor ids collected by ReadLCEntry.
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // Matches paths ending in a backslash-separated "\Gn\.gage", capturing the Gn
                // folder name as the Logview sensor id. Paths using forward slashes do not match.
                Match sensorIndexMatch = Regex.Match(entry.FullName, "\\\\(G\\d+)\\\\\\.gage$");
                if (sensorIndexMatch.Success)
                {
                    string logviewSensorId = sensorIndexMatch.Groups[1].Value;
                    // The sensor id decides which imported logger owns the file. Files whose id
                    // belongs to no imported logger (skipped duplicates, for example) are ignored.
                    ImportedLC2 lc2HostInfo = ImportedLC2s.FirstOrDefault(imp => imp.SensorIds.Contains(logviewSensorId));

                    if(lc2HostInfo != null)
                    {
                        // A plain LC2 has one channel, so ReadSensorEntry maps it to "Reading"
                        // rather than a numbered "Reading_n" channel.
                        bool isLC2 = lc2HostInfo.HostInfo.DeviceType == DeviceType.LC2.ToString();
                        // The sensorIndex is read separately first, because it picks which default
                        // sensor to update before the full file is parsed into it.
                        int sensorIndex = GetSensorIndex(entry);
                        // First throws if no default reading sensor has this index. That exception
                        // is not caught here, so it ends the whole import.
                        GeoNetSensorInfo sensor = lc2HostInfo.Sensors.First(s =>
                            (s.MappingRawDataLocation.PartialIndex == sensorIndex)
                            && s.MappingRawDataLocation.IsReading());

                        ReadSensorEntry(isLC2, entry, sensor);
                        sensorRepository.UpsertSensorInfo(sensor);

                        // Also save the separate thermistor sensor
                        GeoNetSensorInfo sensorTh = lc2HostInfo.Sensors.First(s =>
                            (s.MappingRawDataLocation.PartialIndex == sensorIndex)
                            && s.MappingRawDataLocation.IsThermistor());

                        // The thermistor at index 0 is named "Thermistor 1". It has no gauge type
                        // of its own and copies the thermistor type just parsed into the reading
                        // sensor.
                        sensorTh.Name = string.Format("Thermistor {0}", sensorTh.MappingRawDataLocation.PartialIndex + 1);
                        sensorTh.LCSensorType = SensorMappings.NoSensor;
                        sensorTh.LCThermistorType = sensor.LCThermistorType;

                        sensorRepository.UpsertSensorInfo(sensorTh);
                    }
                }
            }
        }

        /// <summary>
        /// Read the data for the project
        /// </summary>
        private void ReadData(ZipArchive zip, 
            IDownloadRepository downloadRepository, IGeonetSensorInfoRepository sensorRepository, 
            ISensorHostReadingRepository readingRepository, IGeoNetSeriesAssignmentInfoRepository assignmentRepository)
        {
            // Entries are processed in descending full-name order. For one logger, later-named
            // .dat files are therefore read first.
            foreach (ZipArchiveEntry entry in zip.Entries.OrderByDescending(e => e.FullName))
            {
                // Matches "LCn\data\….dat" at the archive root, with backslash separators,
                // capturing the logger folder name. It is compared with the Lc2Id read from the
                // .logger file.
                Match dataFolderMatch = Regex.Match(entry.FullName, "^(LC\\d+)\\\\data\\\\.*\\.dat$");
                if (dataFolderMatch.Success)
                {
                    string logviewLoggerId = dataFolderMatch.Groups[1].Value;

                    ImportedLC2 lcHostInfo = ImportedLC2s.FirstOrDefault(imp => imp.HostInfo.Lc2Id == logviewLoggerId);
                    if (lcHostInfo == null)
                    {
                        ApplicationLog.UseGlobalLogger(MessageLevel.Error, thisClassName, "Skipping import of data for logger id '"+logviewLoggerId+"', id not found");
                        continue;
                    }

                    // The host id was assigned when the host was upserted during the first pass.
                    // Sensors, download info and readings are all keyed by it.
                    Guid hostId = lcHostInfo.HostInfo.HostId;

                    // Get the parent node sensors to read backConversion information from
                    List<IGeoNetSensorInfo> sensors = sensorRepository.GetSensorInfoForNode(hostId).ToList();

                    List<LCDataReading> importReadings = new List<LCDataReading>();

                    // Update the DownloadInfo information as we import.
                    Download downloadInfo = downloadRepository.GetDownloadInfo(hostId);
                    // A host with no download record starts from zero arrays read. An existing
                    // record keeps its count, and this import's count is added to it.
                    if (downloadInfo == null)
                        downloadInfo = new Download(hostId) { NumberOfArraysRead = 0 };

                    // Read data file entry, parse it, and save it to db as readings
                    var dataFile = new StreamReader(entry.Open());
                    string line;
                    // Each line is reshaped into the serial-download layout, parsed with
                    // month/day/year dates and hours:minutes:seconds times, then back-converted
                    // using the stored sensor settings.
                    while ((line = dataFile.ReadLine()) != null)
                    {
                        try
                        {
                            line = FixDataLine(line, logviewLoggerId);
                            LC2ArrayData parsedEntry = new LC2ArrayData(line, Agent.Core.SensorNetworks.DateFormat.Type.MMDDYY, Agent.Core.SensorNetworks.TimeFormat.Type.HHmmss, true, 
                                LC2Proxy.NumSensors(lcHostInfo.HostInfo.DeviceTypeAsEnum()));

                            LCDataReading lc2Reading = parsedEntry.GetLCDataReading(hostId);

                            LC2BackConverter reader = new LC2BackConverter(sensors, lcHostInfo.HostInfo);
                            importReadings.Add(reader.BackConvert(lc2Reading));
                            // Ends as the array number of the last line parsed successfully.
                            downloadInfo.LastReadArray = parsedEntry.ArrayNum;
                        }
                        catch (Exception e)
                        {
                            // A bad line is logged and skipped; the remaining lines of the file
                            // are still imported.
                            ApplicationLog.UseGlobalLogger(MessageLevel.Error, thisClassName, "Error parsing data line '" + line + "'."+Environment.NewLine+"  Message: "+e.Message);
                        }
                    }

                    // Save readings
                    readingRepository.UpsertReadings<LCDataReading>(importReadings);
                    // Only successfully parsed lines are counted. Even a file with no valid lines
                    // updates the timestamp and message.
                    downloadInfo.NumberOfArraysRead += (uint)importReadings.Count;
                    downloadInfo.LastUpdated = DateTime.UtcNow;
                    downloadInfo.Message = "Imported from LogView";
                    downloadRepository.UpsertDownloadInfo(downloadInfo);
                    // Moves every series assignment's start date for the host to one minute before
                    // the first imported reading. The first reading is the first valid line of
                    // this file.
                    if (importReadings.Count > 0)
                        assignmentRepository.UpdateAllStartDatesByHostId(hostId, importReadings[0].Time.Subtract(new TimeSpan(0, 1, 0)));
                }
            }
        }

        /// <summary>
        /// Modifies one line of an LC2 zip file data import to make it
        /// look like a direct download for serial export (quick way to make this work)
        /// </summary>
        public static string FixDataLine(string importLine, string id)
        {
            // The logger id takes the place of the array number field, which is not copied.
            // Example: "1,030616,15:44:50,80" with id "LC2" becomes "LC2,0306,16,15,44,50,80".
            List<string> fixedElements = new List<string>();
            fixedElements.Add(id);

            // Array number and date, from: 1,03/06/2016,15:44:50,80,"""OK""", ...
            string[] dataLine = importLine.Split(new char[] { ',' });
            
            // Zip version file dropped the slashes, so add them back in
            string dateStr = dataLine[1].Substring(0, 4);
            // The first four characters of the date field (month and day) form one field and the
            // remainder, the year, forms the next. A date field shorter than four characters
            // throws, and ReadData logs and skips that line.
            string yearStr = dataLine[1].Substring(4);
            fixedElements.Add(dateStr);
            fixedElements.Add(yearStr);

            // Time part, from: hh:mm:ss
            fixedElements.AddRange(dataLine[2].Split(new char[] { ':' }));     // outputs H,M,S

            // The rest of the line (readings, metadata)
            fixedElements.AddRange(dataLine.Skip(3));

            return String.Join(",", fixedElements);
        }

        /// <summary>
        /// Only validates that the path opens as a zip and logs its entry count. The archive is
        /// closed again, and ImportFromFile opens its own copy.
        /// </summary>
        private void CheckZipFile(string path)
        {
            try
            {
                using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Read))
                {
                    ApplicationLog.UseGlobalLogger(MessageLevel.Info, "LogviewImporter", string.Format("Logview import file has {0} entries", zip.Entries.Count));
                }
            }
            catch (Exception e)
            {
                // Wraps any open failure, with the original message, in an ApplicationException
                // whose text starts with the USERREMINDER marker.
                throw new ApplicationException("USERREMINDER File '" + path + "' cannot be opened as a zip file: " + e.Message);
            }
        }

        /// <summary>
        /// Only the first entry whose name matches ".proj" is read. Every dataLogger id under
        /// configuration/dataLoggers is collected from it.
        /// </summary>
        private List<string> GetLC2IDsInProject(ZipArchive zip){
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                Match projMatch = Regex.Match(entry.Name, ".proj");
                if(projMatch.Success){
                    var xml = new XPathDocument(entry.Open());
                    XPathNodeIterator navigator = xml.CreateNavigator().Select("/configuration/dataLoggers/dataLogger/id");
                    List<string> ids = new List<string>();

                    while (navigator.MoveNext()){
                        ids.Add(navigator.Current.Value);
                    }
                    return ids;
                }
            }

            // Reached only when no project entry exists. The null result disables id filtering in
            // ImportFromFile.
            return null;
        }

        /// <summary>
        /// Get "sensorIndex" value from a respective Gage file
        /// </summary>
        /// <returns>sensorIndex value</returns>
        private int GetSensorIndex(ZipArchiveEntry gageEntry)
        {   // Open XML file
            // The entry is opened as a separate stream, so ReadSensorEntry can still reopen and
            // read the same entry afterwards.
            var xml = new XPathDocument(gageEntry.Open());
            XPathNodeIterator navigator = xml.CreateNavigator().Select("/configuration/sensorIndex");

            while (navigator.MoveNext())
            {   // Return sensorIndex from the first row
                // Only the first sensorIndex node is used. A non-numeric value throws from
                // Int32.Parse.
                return Int32.Parse(navigator.Current.Value);
            }

            // Reached when the file has no configuration/sensorIndex node. It propagates out of
            // UpdateSensors.
            throw new ApplicationException("GetSensorIndex: sensorIndex not found in gageEntry");
        }

        /// <summary>
        /// Reads an LC2 entry (a .logger file) into an ImportedLC2 object
        /// </summary>
        private ImportedLC2 ReadLCEntry(Guid projectId, ZipArchiveEntry entry)
        {
            // element tracks the element whose text is being read, and sensorNode is true between
            // <sensor> and </sensor>. Inside a sensor only "id" text is kept, as a sensor id;
            // every other text node is treated as a logger-level setting.
            ImportedLC2 imported = new ImportedLC2(projectId);
            List<IntervalWithSequence> intervals = new List<IntervalWithSequence>();
            string element = null;
            bool sensorNode = false;
            // Resets the shared tracking fields so one logger's connection and date settings
            // cannot leak into the next.
            connSerial = true;
            comport = "";
            networkIp = "";
            networkPort = "";
            dateFormat = "";
            exportOrdinalDate = false;

            using (XmlReader reader = XmlReader.Create(entry.Open()))
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            element = reader.LocalName;
                            if (element == "sensor")
                                sensorNode = true;
                            break;
                        case XmlNodeType.Text:
                            if (sensorNode)
                            {
                                if (element == "id")
                                    imported.SensorIds.Add(reader.Value);
                            }
                            else
                            {
                                MapLC2Element(imported.HostInfo, intervals, element, reader.Value);
                            }
                            break;
                        case XmlNodeType.EndElement:
                            element = null;
                            if (reader.LocalName == "sensor")
                                sensorNode = false;
                            break;
                    }
                }
            }

            // The connection is built only after all elements are read, because connType may come
            // after the port or address elements. A serial logger uses its COM port; any other
            // logger uses networkIp + ":" + networkPort.
            imported.HostInfo.Connection = connSerial ? comport : networkIp + ":" + networkPort;

            // The ordinal-date flag wins over dateFormat. Otherwise "F1", in any case, gives
            // year-month-day, and every other value, including an empty one, gives
            // year/day-of-year.
            if(this.exportOrdinalDate)
            {
                imported.HostInfo.ExportDateFormat = LC4.LCExportService.DateFormat.SERIAL;
            }
            else if(dateFormat.ToUpper() == "F1")
            {
                imported.HostInfo.ExportDateFormat = LC4.LCExportService.DateFormat.YEAR_MON_DAY;
            }
            else
            {
                imported.HostInfo.ExportDateFormat = LC4.LCExportService.DateFormat.YEAR_DOY;
            }

            // Intervals are added in sequence order, whatever order the XML used. Example:
            // sequences 1 (10 iterations), 2 (0 iterations) and 3 give a table of entries 1 and 2
            // only, since the zero-iteration entry is added and then the loop stops.
            foreach (var interval in intervals.OrderBy(i => i.Sequence)) {
                imported.HostInfo.LogInterval.IntervalTable.Add(new IntervalTableEntry { Iterations = interval.Iterations, IntervalSeconds = interval.IntervalSeconds });
                // Logview quirk: iteration 0 means the rest of the sequences are unused
                if(interval.Iterations == 0)
                    break;
            }
            
            return imported;
        }

        /// <summary>
        /// Reads a single LC2 element (data logger level, outside of the <sensor> node)
        /// </summary>
        private void MapLC2Element(LCSensorHostInfo hostInfo, List<IntervalWithSequence> intervals, string element, string value)
        {
            // Unlisted element names are ignored unless they are interval elements. "model" uses
            // the dictionary indexer and "useSingleInterval" uses bool.Parse, so an unknown model
            // or a non-boolean value there throws, and ImportFromFile turns that into a skip
            // warning.
            switch (element)
            {
                // liveview element names => Agent.GarveVio.general.hostinfo properties
                case "id": hostInfo.Lc2Id = value; break;
                case "name": hostInfo.Name = value; break;
                case "description": hostInfo.Description = value; break;
                case "model": hostInfo.DeviceType = MapDeviceTypes[value]; break;
                case "useSingleInterval": hostInfo.LogInterval.Type = bool.Parse(value) ? LogIntervalType.Single : LogIntervalType.Table; break;
                // Falls back to 3600 seconds when the value is not an integer.
                case "singleInterval": hostInfo.LogInterval.SingleIntervalSeconds = (uint)Parseint(value, 3600); break;
                case "useStartTime": hostInfo.LogStartTimeEnabled = Parsebool(value, false); break;
                case "startTime": hostInfo.LogStartTimeUtc = ParseTime(value); break;
                case "useStopTime": hostInfo.LogStopTimeEnabled = Parsebool(value, false); break;
                case "stopTime": hostInfo.LogStopTimeUtc = ParseTime(value); break;
                case "portTimerEnabled": hostInfo.TimerPortEnable = Parsebool(value, false); break;
                case "portOnStateTime": hostInfo.TimerPortOnUtc = ParseTime(value); break;
                case "portOffStateTime": hostInfo.TimerPortOffUtc = ParseTime(value); break;
                case "timeFormat": hostInfo.ExportTimeFormat = value.Contains("HHMM") ? LC4.LCExportService.TimeFormat.HHMM : LC4.LCExportService.TimeFormat.HHCommaMM; break;
                // Stored rather than applied, because ReadLCEntry needs exportOrdinalDate too
                // before it can choose the export date format.
                case "dateFormat": dateFormat = value; break;
                case "connType": connSerial = value.ToLower().Contains("serial"); break;
                case "connDirectPort": comport = value; break;
                case "connDirectBaudRate": hostInfo.BaudRate = (uint)Parseint(value, 9600); break;
                case "connNetworkIp": networkIp = value; break;
                case "connNetworkPort": networkPort = value; break;
                // True only when the value is exactly 16000; any other value, or an unparsable
                // one, gives false.
                case "totalReadings": hostInfo.MaxLC2SingleReadings16000 = Parseint(value, 0) == 16000; break;
                case "useMemoryWrapping": hostInfo.MemoryWrap = Parsebool(value, true); break;
                case "useFileHeaders": hostInfo.ExportHeaders = Parsebool(value, true); break;
                case "exportMetaData": hostInfo.ExportMetaData = Parsebool(value, false); break;
                // Collapses doubled backslashes in the stored path to single ones.
                case "exportLocation": hostInfo.ExportPath = value.Replace("\\\\", "\\"); break;
                case "exportOrdinalDate": exportOrdinalDate = Parsebool(value, false); break;
                case "exportFileFormat": hostInfo.ExportFileFormat = ParseEnum<FileFormat>(value, FileFormat.CSV); break;
                case "exportSeparatorCharacter": hostInfo.ExportFieldSeparator = SeparatorChar(value); break;

                default:
                    // Intervals
                    if (element.StartsWith("logIntervalLength"))
                    {
                        SetIntervalLength(intervals, element, value);
                    }
                    if (element.StartsWith("logIntervalIteration"))
                    {
                        SetIntervalIterations(intervals, element, value);
                    }
                    
                    break;
            }
        }

        /// <summary>
        /// Reads an LC2 sensor entry (a .gage file) into the GeoNetSensorInfo object
        /// </summary>
        private void ReadSensorEntry(bool singleSensor, ZipArchiveEntry entry, GeoNetSensorInfo sensor)
        {   
            string element = null;
            // Reset per .gage file, because the Fahrenheit flag may appear before or after
            // initialTemp in the XML.
            sensorTempZeroInF = false;

            using (XmlReader reader = XmlReader.Create(entry.Open()))
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            element = reader.LocalName;
                            break;
                        case XmlNodeType.Text:
                            // Every text node goes to MapSensorElement with the element currently
                            // open; names it does not list are ignored.
                            MapSensorElement(singleSensor, sensor, element, reader.Value);
                            break;
                        case XmlNodeType.EndElement:
                            element = null;
                            break;
                    }
                }
            }

            // Convert Temperature from F to C if necessary
            if(sensorTempZeroInF)
                sensor.ZeroTemperature = (sensor.ZeroTemperature - 32) * 5 / 9;
        }

        /// <summary>
        /// Reads a single LC2 element from the sensor node, with respect to the sensor
        /// </summary>
        private void MapSensorElement(bool singleSensor, GeoNetSensorInfo sensor, string element, string value)
        {
            switch (element)
            {
                // liveview element names => Agent.GarveVio.hostinfo properties
                case "name": sensor.Name = value; break;
                case "description": sensor.Description = value; break;
                case "model":
                    // A model such as "45xx" is stored as "4500".
                    if(Regex.Match(value, @"\d\dxx") .Success)  // Fix logview 'xx' instead of '00'
                        value = value.Replace("xx", "00");
                    sensor.LCSensorType = value; break;     // From this, you can Look Up SensorMapping.
                // An unparsable date becomes DateTime.MinValue, so StartSliderDate becomes 0
                // ticks.
                case "dateCreated": sensor.StartSliderDate = ParseDate(value).Ticks; break;
                case "conversionFactor": sensor.Multiplier = ParseDouble(value, 1.0); break;    // CF // Note: from this can retrieve Multiplier units
                case "inputUnits": sensor.InputUnits = ConvertUnits(value); break;    // From this you can get sensor category.
                case "outputUnits":
                    sensor.OutputUnits = ConvertUnits(value);
                    sensor.SeriesDescript.Units = sensor.OutputUnits;
                    // The category is derived from the converted output unit. An unknown unit name
                    // has already become Celsius in ConvertUnits.
                    sensor.Category = GetCategoryFromUnit(sensor.OutputUnits);
                    break;     // From this you can get sensor category.
                // Only these two calculation types set LC_R1_R0; any other text clears it.
                case "outputCalcType": sensor.LC_R1_R0 = (value == "G(R1 - R0)" || value == "Digits Only"); break; // If R1-R0 or R1, then only one linear gage factor
                case "zeroReading": sensor.ZeroReading = ParseDouble(value, 0.0); break; // Rz
                case "gageFactor": sensor.LinearGageFactor = ParseDouble(value, 1.0); break; // LCGRLinear only if in the format (R1-R0)
                case "offset": sensor.Offset = ParseDouble(value, 0.0); break;// L,   // b
                case "isLinear":
                    // The default depends on gageFactor having been read earlier in the same file.
                    // Example: a gauge factor of 2.5 defaults to linear, while a missing factor or
                    // 1.0 defaults to polynomial. Linear and polynomial are always set as
                    // opposites.
                    bool defaultLinear = sensor.LinearGageFactor.HasValue && sensor.LinearGageFactor != 1.0;
                    bool linearEnabled = Parsebool(value, defaultLinear);
                    sensor.LinearEnabled = linearEnabled;
                    sensor.PolynomialEnabled = !linearEnabled;
                    break;
                case "polynomialCoefficientA": sensor.PolynomialA = ParseDouble(value, 0.0); break;   // A,
                case "polynomialCoefficientB": sensor.PolynomialB = ParseDouble(value, 1.0); break;   // B,
                case "polynomialCoefficientC": sensor.PolynomialC = ParseDouble(value, 0.0); break;   // C,
                case "applyTempCorrection": sensor.ThermalZeroEnabled = Parsebool(value, false); break;
                case "initialTemp": sensor.ZeroTemperature = ParseDouble(value, 0.0); break; // Zt
                case "convertTempToFahrenheit": sensorTempZeroInF = Parsebool(value, false); break;
                case "tempFactor": sensor.ThermalFactor = ParseDouble(value, 0.0); break;    // Ct
                case "sensorEnabled":
                    // A missing or unparsable value also counts as disabled, so the sensor type is
                    // cleared to NoSensor.
                    if (!Parsebool(value, false))
                        sensor.LCSensorType = SensorMappings.NoSensor;  // disable sensor
                    break;
                case "sensorIndex":
                    // Agent does not match LogView NodeID with our NodeID. Based on what this sensor index is reading
                    // from, i.e. MT03:G0 or LC04:G5, we match it to our system of Reading indexes by MT and Analog
                    uint partialIndex = uint.Parse(value);
                    // Example: index 3 on a multi-channel logger maps to channel "Reading_4"; on a
                    // single LC2 it maps to "Reading" with partial index 3.
                    string channelType = singleSensor ? "Reading" : "Reading_" + (partialIndex + 1);
                    sensor.MappingRawDataLocation = new global::GarveVio.Api.MultiChannelReadings.RawDataLocation(channelType, partialIndex);
                    sensor.SeriesDescript.Id = GeoNetSensorInfo.DataMappingToCalculation(channelType, null, null);

                    break;
                case "thermType":
                    // Starts at 0 and is changed only when exactly one mapping entry has this
                    // display name. Both no match and several matches leave 0 and log a warning.
                    sensor.LCThermistorType = 0;

                    IList<KeyValuePair<string, string>> matchingType = SensorMappings.LC2ThermistorTypes.Where(t => t.Value == value).ToList();
                    if(matchingType.Count == 1)
                    {
                        sensor.LCThermistorType = int.Parse(matchingType.First().Key);
                    }
                    else
                    {
                        ApplicationLog.UseGlobalLogger(MessageLevel.Warn, "LogviewImporter", "Imported thermistor type '"+value+"' not found in SensorMapping.ThermistorTypes table");
                    }
                    break;
            }
        }

        private UnitCategory GetCategoryFromUnit(Units unit)
        {
            // Returns the first category whose unit list contains the unit, or the enum's default
            // value when none does.
            return
                UnitsExtensions.UnitsInCategories.Where(uic => uic.Value.Contains(unit))
                    .Select(uic => uic.Key)
                    .FirstOrDefault();
        }

        /// <summary>
        /// Converts a Logview unit name to an Agent Units value
        /// </summary>
        private Units ConvertUnits(string lc2Units)
        {
            // Unknown names are logged and mapped to Celsius, so the import carries on with that
            // unit.
            if (UnitsExtensions.LC2NamesToUnits.ContainsKey(lc2Units))
            {
                return UnitsExtensions.LC2NamesToUnits[lc2Units];
            }
            else
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Error, "LogviewImporter", "Unable to convert LC2 unit name '"+lc2Units+"'");
                return Units.Celsius;
            }
        }

        private void SetIntervalLength(List<IntervalWithSequence> intervals, string element, string value)
        {
            // Values that cannot be used are dropped without a log. A non-digit sequence, or a
            // length that is unparsable or negative, leaves the interval unchanged.
            int sequence = GetIntervalSequence(element);
            if (sequence < 0)
                return;

            int length = Parseint(value, -1);
            if (length < 0)
                return;

            // The entry is found or created by sequence, so the length and iteration elements of
            // one sequence merge whichever comes first.
            GetInterval(intervals, (uint)sequence).IntervalSeconds = (uint)length;
        }

        private void SetIntervalIterations(List<IntervalWithSequence> intervals, string element, string value)
        {
            int sequence = GetIntervalSequence(element);
            if (sequence < 0)
                return;

            int iterations = Parseint(value, -1);
            if (iterations < 0)
                return;

            GetInterval(intervals, (uint)sequence).Iterations = (uint)iterations;
        }


        private int GetIntervalSequence(string element)
        {
            int sequence = -1;     // From logIntervalLength6 -> 6
            // The greedy ".+" leaves only the last character for the group, which must be a digit.
            // Example: "logIntervalIteration3" gives 3.
            Match seqMatch = Regex.Match(element, "^logInterval.+(\\d)");
            if (seqMatch.Success)
                sequence = Parseint(seqMatch.Groups[1].Value, -1);

            return sequence;
        }

        private IntervalWithSequence GetInterval(List<IntervalWithSequence> intervals, uint sequence)
        {
            // Interval entries are keyed by sequence number, and each sequence gets at most one
            // entry.
            IntervalWithSequence interval = intervals.FirstOrDefault(i => i.Sequence == sequence);
            if (interval == null)
            {
                interval = new IntervalWithSequence() { Sequence = sequence };
                intervals.Add(interval);
            }

            return interval;
        }

        /// <summary>
        /// Any parse exception, including null input or overflow, yields the caller's default
        /// value.
        /// </summary>
        private int Parseint(string value, int defaultValue)
        {
            try
            {
                return Int32.Parse(value);
            }
            catch
            {
                return defaultValue;
            }
        }

        private double ParseDouble(string value, double defaultValue)
        {
            try
            {
                // Parses with the invariant culture, so a decimal point is read the same way on
                // every machine locale.
                return Double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        private bool Parsebool(string value, bool defaultValue)
        {
            try
            {
                return Boolean.Parse(value);
            }
            catch
            {
                return defaultValue;
            }
        }

        private string ParseTime(string value)
        {
            try
            {
                // Converts a local time string to UTC through HHMM. Any failure stores an empty
                // string.
                return HHMM.localToUtc(value);
            }
            catch
            {
                return "";
            }
        }

        private DateTime ParseDate(string value)
        {
            try
            {
                // Uses the current culture's date parsing and returns DateTime.MinValue on any
                // failure.
                return DateTime.Parse(value);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        private T ParseEnum<T>(string value, T defaultValue) where T : struct
        {
            try
            {
                // Name matching is case-sensitive, so a value whose case differs from the member
                // name falls back to the default.
                return (T)Enum.Parse(typeof(T), value);
            }
            catch
            {
                return defaultValue;
            }
        }

        private string SeparatorChar(string value)
        {
            string result;
            // Example: "Tab" gives "\t". An unknown name, and a null name that makes TryGetValue
            // throw, never reach here with a value; unknown names leave result null, which becomes
            // ",".
            ExportSeparators.TryGetValue(value, out result);
            if (String.IsNullOrEmpty(result))
                result = ",";
            return result;
        }

        /// <summary>
        /// Adds a sequence number to an interval entry so ReadLCEntry can sort entries before
        /// copying them into the host's interval table.
        /// </summary>
        private class IntervalWithSequence : IntervalTableEntry {
            public uint Sequence { get; set; }
        }
    }
}
