using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using GK_LC_Lib;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Agent.GeoNet.LC4
{
    /// <summary>
    /// Holds one host's identity, device settings, logging schedule and export options. Apart from
    /// the export options, it is a plain property bag with no validation, so the ranges listed in
    /// the summaries are not enforced here.
    /// </summary>
    public class LCSensorHostInfo : ILCSensorHostInfo
    {
        /// <summary>
        /// Project GUID as assigned in WorldView, or null if project isn't in WorldView
        /// </summary>
        public Guid? ProjectId { get; set; }

        /// <summary>
        /// persistent unique ID of host, never changes even when connection changes
        /// </summary>
        public Guid HostId { get; set; }

        /// <summary>
        /// connection string that SensorNetworkService.OpenHost()
        /// </summary>
        public string Lc2Id { get; set; }

        public DateTime LastSuccessfullPollTime { get; set; }
        public DateTime LastGoodDataTime { get; set; }
        public uint ReadingsAvailable { get; set; }

        /// <summary>
        /// 1-16 character; unique; user configurable
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// 8 digit hex number; factory assigned
        /// </summary>
        public String SerialNumber { get; set; }

        public String HostType { get; set; }
        public String HostSubType { get; set; }
        public String DeviceType { get; set; }

        /// <summary>
        /// device/host version encoded as 10000 * major + 100 * minor + revision
        /// </summary>
        public UInt16 Version { get; set; }

        /// <summary>
        /// start of range slider selection for host
        /// </summary>
        public long? StartSliderDate { get; set; }

        /// <summary>
        /// end of range slider selection for host
        /// </summary>
        public long? EndSliderDate { get; set; }

        public string TemplateName { get; set; }
        public string Description { get; set; }
        public DateTime CreationDate { get; set; }
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Only the Export* properties raise this event. Changes to all other settings are silent.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private string _exportPath;
        /// <summary>
        /// Each export setter stores the value first and then notifies. Handlers therefore already
        /// read the new value.
        /// </summary>
        public string ExportPath
        {
            get { return _exportPath; }
            set { _exportPath = value; Notify(); }
        }
        private bool _exportMetaData;
        public bool ExportMetaData
        {
            get { return _exportMetaData; }
            set { _exportMetaData = value; Notify(); }
        }
        private bool _exportHeaders;
        public bool ExportHeaders
        {
            get { return _exportHeaders; }
            set { _exportHeaders = value; Notify(); }
        }
        private LCExportService.FileFormat _exportFileFormat;
        public LCExportService.FileFormat ExportFileFormat
        {
            get { return _exportFileFormat; }
            set { _exportFileFormat = value; Notify(); }
        }
        private LCExportService.DateFormat _exportDateFormat;
        public LCExportService.DateFormat ExportDateFormat
        {
            get { return _exportDateFormat; }
            set { _exportDateFormat = value; Notify(); }
        }
        private LCExportService.TimeFormat _exportTimeFormat;
        public LCExportService.TimeFormat ExportTimeFormat
        {
            get { return _exportTimeFormat; }
            set { _exportTimeFormat = value; Notify(); }
        }
        private string _exportFieldSeparator;
        public string ExportFieldSeparator
        {
            get { return _exportFieldSeparator; }
            set { _exportFieldSeparator = value; Notify(); }
        }
        private bool _exportQuotes;
        public bool ExportQuotes
        {
            get { return _exportQuotes; }
            set { _exportQuotes = value; Notify(); }
        }

        /// <summary>
        /// Baud rate for serial port interface [300, 600, 1200, 2400, 4800, 9600, 19,200, 38,400]
        /// </summary>
        public UInt32 BaudRate { get; set; }

        /// <summary>
        /// flag indicating if timer port has functions enabled
        /// </summary>
        public bool TimerPortEnable { get; set; }

        /// <summary>
        /// function of timer port - event only, start only, or start/stop
        /// </summary>
        public LC4TimerPortType TimerPortType { get; set; }

        /// <summary>
        /// Is the function enabled? (only applicable to TimerOn, StartOnly)
        /// </summary>
        public String TimerPortOnUtc { get; set; }

        /// <summary>
        /// only applicable to StartStop (“YYYY-MM-DD” / “HH:MM:SS” UTC time string)
        /// </summary>
        public String TimerPortOffUtc { get; set; }

        /// <summary>
        /// seconds between log samples [1, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600]
        /// </summary>
        public LogInterval LogInterval { get; set; }

        /// <summary>
        /// for LC4 DIGI, connection is DeviceID; for LC4 SERIAL, connection is SerialConnectionInfo object.
        /// </summary>
        public String Connection { get; set; }

        /// <summary>
        /// flag indicating if log start time is enabled
        /// </summary>
        public bool LogStartTimeEnabled { get; set; }

        /// <summary>
        /// scheduled log start (“YYYY-MM-DD” / “HH:MM:SS” UTC time string)
        /// </summary>
        public String LogStartTimeUtc { get; set; }

        /// <summary>
        /// flag indicating if log stop time is enabled
        /// </summary>
        public bool LogStopTimeEnabled { get; set; }

        /// <summary>
        /// scheduled log stop (“YYYY-MM-DD” / “HH:MM:SS” time string)
        /// </summary>
        public String LogStopTimeUtc { get; set; }

        /// <summary>
        /// allow data to overwrite beyond the end of data cycle when memory is full [ false = NO, true = YES ]
        /// </summary>
        public bool MemoryWrap { get; set; }

        /// <summary>
        /// space reserved for logging single point data
        /// </summary>
        public bool MaxLC2SingleReadings16000 { get; set; }

        public bool PendingChanges { get; set; }

        public bool NeverUploaded { get; set; }

        /// <summary>
        /// schedule for downloading the data from the device to the local DB file
        /// </summary>
        public Schedule DownloadSchedule { get; set; }

        /// <summary>
        /// schedule for exorting the data from the local DB file to the file specified in ExportFilename
        /// </summary>
        public Schedule ExportSchedule { get; set; }

        /// <summary>
        /// Builds an ID from "AG" plus the UTC time to the second, so it is always 14 characters.
        /// Two calls within the same second return the same ID; for example, both calls at 13:05:09
        /// end in "130509".
        /// </summary>
        public static string GetNewID() { return "AG" + DateTime.UtcNow.ToString("yyMMddHHmmss"); }

        public static bool IsAgentID(string id)
        {
            // The prefix test is case-sensitive, so "ag..." is not an Agent ID. A null id throws.
            return id.StartsWith("AG");
        }

        public static bool IsLogviewID(string id)
        {
            return id.StartsWith("LC");
        }

        /// <summary>
        /// Unlike IsLogviewID, this returns false for a null or empty Lc2Id instead of throwing.
        /// </summary>
        public bool importedFromLogview()
        {
            if (string.IsNullOrEmpty(Lc2Id))
                return false;
            // The anchored pattern is the same case-sensitive "LC" prefix test that IsLogviewID
            // makes.
            return Regex.Match(Lc2Id, @"^LC").Success; ;
        }

        public Agent.Core.SensorNetworks.DeviceType DeviceTypeAsEnum()
        {
            Agent.Core.SensorNetworks.DeviceType dt;
            // Enum.TryParse is case-sensitive here. It also accepts numeric strings, even ones
            // that match no defined member. A null or unmatched DeviceType falls through to the
            // exception.
            if (Enum.TryParse(DeviceType, out dt))
                return dt;
            // The message names the host and the raw DeviceType text, so an unparsed value can be
            // traced to its host.
            throw new ApplicationException("Host '" + Name + "' has unknown device type '" + DeviceType + "'");
        }

        /// <summary>
        /// Compares against the enum member's name, so HostType must hold that exact, case-matching
        /// text.
        /// </summary>
        public bool IsLC2() { return HostType == Agent.Core.SensorNetworks.HostType.LC2.ToString(); }
        public String Model { get; set; }

        public int MinChannel { get; set; }
        public int MaxChannel { get; set; }

        // The calling member's name will be used as the parameter.
        private void Notify([CallerMemberName] string name = "")
        {
            // Raised on every assignment, even when the new value equals the old one. When there
            // are no subscribers, nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
