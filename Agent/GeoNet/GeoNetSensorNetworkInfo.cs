/*
 * Holds the settings of one sensor network: its identity, radio and firmware details, export and
 * download schedules, and a proxy settings object that backs the deploy-period and scan-rate
 * properties. A new instance gets hourly export and download schedules with an interval of 60; a
 * copy built from a legacy record takes its field values and rebuilds any schedule that came
 * across null. Change notifications are raised only for the serial number and the export path.
 */
using Agent.Core.SensorNetworks;
using System;
using System.ComponentModel;

namespace Agent.GeoNet
{
    public class GeoNetSensorNetworkInfo : IGeoNetSensorNetworkInfo, INotifyPropertyChanged
    {
        public static string CloudConnectionPrefix = "token:";
        private uint _serialNumber;
        private string _exportPath;
        private string _timezoneId;

        public event PropertyChangedEventHandler PropertyChanged;

        public GeoNetSensorNetworkInfo()
        {
            SetExportSchedule(Frequency.Hourly, 60);
            SetDownloadSchedule(60);
            Settings = new global::GarveVio.Proxy.NetworkSettings();
        }

        /// <summary>
        /// Builds an enabled once-type schedule whose base and last-completion times are
        /// DateTime.MinValue, replacing any existing export schedule.
        /// </summary>
        private void SetExportSchedule(Frequency? frequency, uint? interval)
        {
            ExportSchedule = new Schedule()
            {
                BaseTime = DateTime.MinValue,
                Frequency = frequency,
                Interval = interval,
                LastCompletionTime = DateTime.MinValue,
                ScheduleType = ScheduleType.Once,
                ScheduleEnabled = true
            };
        }

        /// <summary>
        /// Same shape as the export schedule, but the frequency is always hourly and only the
        /// interval varies.
        /// </summary>
        private void SetDownloadSchedule(uint? interval)
        {
            DownloadSchedule = new Schedule()
            {
                BaseTime = DateTime.MinValue,
                Frequency = Frequency.Hourly,
                Interval = interval,
                LastCompletionTime = DateTime.MinValue,
                ScheduleType = ScheduleType.Once,
                ScheduleEnabled = true
            };
        }

        /// <summary>
        /// Settings is not created here, so it holds whatever the field copy brings over; the
        /// deploy-period and scan-rate properties read through it.
        /// </summary>
        public GeoNetSensorNetworkInfo(LegacyGeoNetSensorNetworkInfo legacyInfo)
        {
            // Copies every instance and static field declared by this type, including
            // auto-property backing fields, the event field and CloudConnectionPrefix, reading
            // each from legacyInfo.
            foreach (var f in GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static))
            {
                f.SetValue(this, f.GetValue(legacyInfo));
            }
            // A legacy record without schedule objects gets them rebuilt from its flat export
            // frequency and interval.
            if (ExportSchedule == null)
            {
                SetExportSchedule(legacyInfo.ExportFrequency, legacyInfo.ExportInterval);
            }
            // The download schedule interval comes from the legacy poll period in minutes, for
            // example 15 gives an hourly schedule with interval 15.
            if (DownloadSchedule == null)
            {
                SetDownloadSchedule((uint)legacyInfo.PollPeriodMinutes);
            }
        }

        public Guid ProjectId { get; set; }
        public Guid NetworkId { get; set; }
        public uint SerialNumber
        {
            get
            {
                return _serialNumber;
            }

            set
            {
                _serialNumber = value;
                Notify(nameof(SerialNumber));
            }
        }
        public string Name { get; set; }
        public string Description { get; set; }
        public ulong RadioAddress { get; set; }
        public uint LastReadArray { get; set; }
        public string Connection { get; set; }

        /// <summary>
        /// Stored in Settings rather than on this object, so Settings must be non-null before this
        /// is read or set.
        /// </summary>
        public uint? DeployPeriodMinutes
        {
            get
            {
                return Settings.DeploymentTimeout;
            }
            set
            {
                Settings.DeploymentTimeout = value;
            }
        }

        public uint? ScanRateMinutes
        {
            get
            {
                return Settings.ScanRate;
            }
            set
            {
                Settings.ScanRate = value;
            }
        }
        public uint? DownloadTotal { get; set; }
        public uint? DownloadCompleted { get; set; }
        public string FirmwareVersion { get; set; }
        public Schedule ExportSchedule { get; set; }

        public string ExportPath
        {
            get
            {
                return _exportPath;
            }
            set
            {
                _exportPath = value;
                Notify(nameof(ExportPath));
            }
        }
        public bool ExportQuotes { get; set; }
        public bool Enabled { get; set; }
        public Schedule DownloadSchedule { get; set; }
        /// <summary>
        /// Unlike SerialNumber and ExportPath, setting this raises no PropertyChanged event.
        /// </summary>
        public string TimezoneId
        {
            get
            {
                return _timezoneId;
            }
            set
            {
                _timezoneId = value;
            }
        }
        public global::GarveVio.Proxy.NetworkSettings Settings { get; set; }
        
        /// <summary>
        /// Callers pass nameof explicitly, so the caller-member default is not relied on; the
        /// handler is skipped when nobody subscribes.
        /// </summary>
        private void Notify([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
