/*
 * Carries an LC sensor host's settings over the HTTP API and maps them to and from
 * LCSensorHostInfo. One constructor fills defaults for a new host, another copies a stored
 * LCSensorHostInfo, and ToLcSensorHostInfo maps back the other way. Enum-valued export formats
 * travel as their names, so the reverse mapping has to parse them. Time-of-day fields pass through
 * HHMM.utcToLocal on the way in and HHMM.localToUtc on the way out. Schedules are wrapped in
 * ScheduleDto and rebuilt against the previous host's schedules.
 */
using System;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using GK_LC_Lib;
using Agent.GeoNet.LC4;
using static Agent.GeoNet.LC4.LCExportService;
using DateFormat = Agent.GeoNet.LC4.LCExportService.DateFormat;
using TimeFormat = Agent.GeoNet.LC4.LCExportService.TimeFormat;
using Agent.GeoNet.General;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class LCSensorHostDto : ISensorHostInfoDto
    {
        /// <summary>
        /// Leaves every property at its type default, so strings and both schedules are null. They
        /// must be assigned before ToLcSensorHostInfo runs, because it parses the three format
        /// strings and calls ToSchedule on both schedules.
        /// </summary>
        public LCSensorHostDto()
        {

        }

        /// <summary>
        /// Defaults for a host with no stored record yet: HostId stays Guid.Empty, PendingChanges
        /// is false and NeverUploadedToLC is true. The timer port and log start/stop time strings
        /// are left null.
        /// </summary>
        public LCSensorHostDto(Guid projectId, HostType hostType)
        {
            ProjectId = projectId;
            HostId = Guid.Empty;
            HostType = hostType.ToString();
            LogInterval = new LogInterval();
            BaudRate = 9600;
            CreationDate = DateTime.UtcNow;

            ExportHeaders = true;
            ExportPath = ExportServiceBase.DefaultExportDirectoryPath();
            ExportFieldSeparator = ",";
            // The format defaults are stored with ToString, so they hold enum names that the
            // Enum.Parse calls in ToLcSensorHostInfo accept.
            ExportDateFormat = DateFormat.YEAR_MON_DAY.ToString();
            ExportTimeFormat = TimeFormat.HHCommaMM.ToString();
            ExportFileFormat = FileFormat.CSV.ToString();
            ExportQuotes = true;

            TimerPortType = LC4TimerPortType.ControlPort;
            MemoryWrap = true;
            MaxLC2SingleReadings16000 = true;

            PendingChanges = false;
            NeverUploadedToLC = true;
            DownloadSchedule = new ScheduleDto();
            ExportSchedule = new ScheduleDto();

        }

        /// <summary>
        /// Copies the stored host field for field. The four times go through HHMM.utcToLocal, and
        /// the info's NeverUploaded lands in NeverUploadedToLC. Model, MinChannel and MaxChannel
        /// are not set here.
        /// </summary>
        public LCSensorHostDto(LCSensorHostInfo info)
        {
            ProjectId = info.ProjectId;
            HostId = info.HostId;
            Lc2Id = info.Lc2Id;
            LastSuccessfullPollTime = info.LastSuccessfullPollTime;
            Name = info.Name;
            SerialNumber = info.SerialNumber;
            HostType = info.HostType;
            HostSubType = info.HostSubType;
            DeviceType = info.DeviceType;
            StartSliderDate = info.StartSliderDate;
            EndSliderDate = info.EndSliderDate;
            TemplateName = info.TemplateName;
            Description = info.Description;
            CreationDate = info.CreationDate;
            FirmwareVersion = info.FirmwareVersion;

            // Enum values become their names; for example, DateFormat.YEAR_MON_DAY becomes
            // "YEAR_MON_DAY".
            ExportFileFormat = info.ExportFileFormat.ToString();
            ExportDateFormat = info.ExportDateFormat.ToString();
            ExportTimeFormat = info.ExportTimeFormat.ToString();
            ExportFieldSeparator = info.ExportFieldSeparator.ToString();
            ExportHeaders = info.ExportHeaders;
            ExportMetaData = info.ExportMetaData;
            ExportPath = info.ExportPath;
            ExportQuotes = info.ExportQuotes;
            BaudRate = info.BaudRate;
            TimerPortEnable = info.TimerPortEnable;
            TimerPortType = info.TimerPortType;
            TimerPortOn = HHMM.utcToLocal(info.TimerPortOnUtc);
            TimerPortOff = HHMM.utcToLocal(info.TimerPortOffUtc);

            LogInterval = info.LogInterval;
            Connection = info.Connection;
            LogStartTimeEnabled = info.LogStartTimeEnabled;
            LogStartTime = HHMM.utcToLocal(info.LogStartTimeUtc);
            LogStopTimeEnabled = info.LogStopTimeEnabled;
            LogStopTime = HHMM.utcToLocal(info.LogStopTimeUtc);
            MemoryWrap = info.MemoryWrap;
            MaxLC2SingleReadings16000 = info.MaxLC2SingleReadings16000;

            PendingChanges = info.PendingChanges;
            NeverUploadedToLC = info.NeverUploaded;

            DownloadSchedule = new ScheduleDto(info.DownloadSchedule);
            ExportSchedule = new ScheduleDto(info.ExportSchedule);
        }

        /// <summary>
        /// Builds a new LCSensorHostInfo from this DTO. Enum.Parse ignores case, so "csv" and "CSV"
        /// both give FileFormat.CSV. A null format string throws ArgumentNullException, and an
        /// unknown name throws ArgumentException. The local time strings are converted back with
        /// HHMM.localToUtc. Model, MinChannel and MaxChannel are not carried over.
        /// </summary>
        public LCSensorHostInfo ToLcSensorHostInfo(LCSensorHostInfo previousHostInfo)
        {
            // previousHostInfo may be null. In that case a new Schedule is passed to each
            // ToSchedule call in place of the previous host's schedule, and one null check decides
            // both schedules together.
            var previousDownloadSchedule = (previousHostInfo != null) ? previousHostInfo.DownloadSchedule : new Schedule();
            var previousExportSchedule = (previousHostInfo != null) ? previousHostInfo.ExportSchedule : new Schedule();

            return new LCSensorHostInfo
            {
                ProjectId = ProjectId,
                HostId = HostId,
                Lc2Id = Lc2Id,
                LastSuccessfullPollTime = LastSuccessfullPollTime,
                Name = Name,
                SerialNumber = SerialNumber,
                HostType = HostType,
                HostSubType = HostSubType,
                DeviceType = DeviceType,
                StartSliderDate = StartSliderDate,
                EndSliderDate = EndSliderDate,
                TemplateName = TemplateName,

                Description = Description,
                CreationDate = CreationDate,
                FirmwareVersion = FirmwareVersion,

                ExportDateFormat = (DateFormat)Enum.Parse(typeof(DateFormat), ExportDateFormat, true),
                ExportTimeFormat = (TimeFormat)Enum.Parse(typeof(TimeFormat), ExportTimeFormat, true),
                ExportFileFormat = (FileFormat)Enum.Parse(typeof(FileFormat), ExportFileFormat, true),

                ExportFieldSeparator = ExportFieldSeparator,
                ExportHeaders = ExportHeaders,
                ExportMetaData = ExportMetaData,
                ExportPath = ExportPath,
                ExportQuotes = ExportQuotes,
                BaudRate = BaudRate,
                TimerPortEnable = TimerPortEnable,
                TimerPortType = TimerPortType,
                TimerPortOnUtc = HHMM.localToUtc(TimerPortOn),
                TimerPortOffUtc = HHMM.localToUtc(TimerPortOff),

                LogInterval = LogInterval,
                Connection = Connection,
                LogStartTimeEnabled = LogStartTimeEnabled,
                LogStartTimeUtc = HHMM.localToUtc(LogStartTime),
                LogStopTimeEnabled = LogStopTimeEnabled,
                LogStopTimeUtc = HHMM.localToUtc(LogStopTime),
                MemoryWrap = MemoryWrap,
                MaxLC2SingleReadings16000 = MaxLC2SingleReadings16000,

                PendingChanges = PendingChanges,
                NeverUploaded = NeverUploadedToLC,

                DownloadSchedule = DownloadSchedule.ToSchedule(previousDownloadSchedule),
                ExportSchedule = ExportSchedule.ToSchedule(previousExportSchedule)
            };
        }

        public Guid? ProjectId { get; set; }
        public Guid HostId { get; set; }

        public DateTime LastSuccessfullPollTime { get; set; }
        public string Name { get; set; }

        public string SerialNumber { get; set; }
        public string HostType { get; set; }
        public string HostSubType { get; set; }
        public string DeviceType { get; set; }

        public long? StartSliderDate { get; set; }
        public long? EndSliderDate { get; set; }

        public string TemplateName { get; set; }

        public string Model { get; set;}
        public int MinChannel { get; set;}
        public int MaxChannel { get; set;}
        public string Lc2Id { get; set; }

        public string Description { get; set; }
        public DateTime CreationDate { get; set; }

        public string FirmwareVersion { get; set; }

        /// <summary>
        /// ExportFileFormat, ExportDateFormat and ExportTimeFormat must hold names or numeric
        /// values of FileFormat, DateFormat and TimeFormat, or ToLcSensorHostInfo fails while
        /// parsing them.
        /// </summary>
        public string ExportPath { get; set; }
        public bool ExportMetaData { get; set; }
        public bool ExportHeaders { get; set;}
        public string ExportFileFormat { get; set; }
        public string ExportDateFormat { get; set; }
        public string ExportTimeFormat { get; set; }
        public string ExportFieldSeparator { get; set; }
        public bool ExportQuotes { get; set; }

        public uint BaudRate { get; set; }
        public bool TimerPortEnable { get; set; }
        public LC4TimerPortType TimerPortType { get; set; }
        /// <summary>
        /// TimerPortOn and TimerPortOff, like LogStartTime and LogStopTime below, hold the strings
        /// that HHMM.utcToLocal produced. They are passed back through HHMM.localToUtc when mapping
        /// to the info.
        /// </summary>
        public string TimerPortOn { get; set; }
        public string TimerPortOff { get; set; }

        public LogInterval LogInterval { get; set; }
        public string Connection { get; set; }
        public bool LogStartTimeEnabled { get; set; }
        public string LogStartTime { get; set; }
        public bool LogStopTimeEnabled { get; set; }
        public string LogStopTime { get; set; }

        public bool MemoryWrap { get; set; }
        public bool MaxLC2SingleReadings16000 { get; set; }

        /// <summary>
        /// Both flags are copied unchanged in each direction; NeverUploadedToLC maps onto the
        /// info's NeverUploaded.
        /// </summary>
        public bool PendingChanges { get; set; }
        public bool NeverUploadedToLC { get; set; }

        /// <summary>
        /// Both must be non-null before ToLcSensorHostInfo runs; the two non-default constructors
        /// always set them.
        /// </summary>
        public ScheduleDto DownloadSchedule { get; set; }
        public ScheduleDto ExportSchedule { get; set; }

    }
}
