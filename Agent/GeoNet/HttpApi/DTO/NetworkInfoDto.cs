/*
 * Carries a sensor network's settings between the HTTP API and the IGeoNetSensorNetworkInfo model,
 * in both directions. The constructor that takes an info object copies its fields and wraps both
 * schedules in ScheduleDto. BuildNetworkInfo goes the other way, creating a new model and keeping
 * the base and last-completion times from the previous network's schedules. Settings goes through
 * Clone in each direction.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Agent.Common.TypeExtensions;
using Agent.GeoNet.General;
using GarveVio.Proxy;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class NetworkInfoDto
    {
        #region Data

        /// <summary>
        /// Backing store for Address; it holds only the normalized value that the setter writes.
        /// </summary>
        private string _address;
        #endregion
        /// <summary>
        /// Sets a non-null Settings and two default ScheduleDto objects, so BuildNetworkInfo can
        /// call Settings.Clone and each schedule's IsValid when the caller leaves them unset.
        /// </summary>
        public NetworkInfoDto()
        {
	        Settings = new NetworkSettings();
	        DownloadSchedule = new ScheduleDto();
			ExportSchedule = new ScheduleDto();
        }

        /// <summary>
        /// Chains to the parameterless constructor first and then overwrites its defaults from the
        /// model. DiscoveryStatus becomes an empty string, and NetworkTimeInNetworkTZ stays null.
        /// </summary>
        public NetworkInfoDto(IGeoNetSensorNetworkInfo info) : this()
        {
            NetworkId = info.NetworkId;
            ProjectId = info.ProjectId;
            Name = info.Name;
            FirmwareVersion = info.FirmwareVersion;
            Description = info.Description;
            Address = info.Connection;
            SerialNumber = info.SerialNumber;
			Settings = info.Settings.Clone();
            // LastReadAddress has a private setter, so only code inside this class can assign it;
            // an object made by the parameterless constructor holds 0 until then.
            LastReadAddress = info.LastReadArray;
            CurrentReadingsAvailable = info.DownloadTotal;
            Enabled = info.Enabled;
	        TimezoneId = info.TimezoneId;
            ExportSchedule = new ScheduleDto(info.ExportSchedule);
            DownloadSchedule = new ScheduleDto(info.DownloadSchedule);
            ExportPath = info.ExportPath;
            ExportQuotes = info.ExportQuotes;
			DiscoveryStatus = "";
        }

        /// <summary>
        /// previousNetworkInfo may be null and only supplies the earlier schedules. When a DTO
        /// schedule fails IsValid, the model's schedule is not assigned and keeps whatever the
        /// GeoNetSensorNetworkInfo initializer leaves there.
        /// </summary>
        public static IGeoNetSensorNetworkInfo BuildNetworkInfo(NetworkInfoDto networkDto, IGeoNetSensorNetworkInfo previousNetworkInfo)
        {
            var networkInfo = new GeoNetSensorNetworkInfo
            {
	            NetworkId = networkDto.NetworkId,
	            ProjectId = networkDto.ProjectId,
	            Name = networkDto.Name,
	            Description = networkDto.Description,
	            FirmwareVersion = networkDto.FirmwareVersion,
	            Connection = networkDto.Address,
	            SerialNumber = networkDto.SerialNumber,
	            Settings = networkDto.Settings.Clone(),
	            LastReadArray = networkDto.LastReadAddress,
	            DownloadTotal = networkDto.CurrentReadingsAvailable,
	            Enabled = networkDto.Enabled,
	            ExportPath = networkDto.ExportPath,
	            ExportQuotes = networkDto.ExportQuotes,
	            TimezoneId = networkDto.TimezoneId
            };
            // Null-safe lookup of the earlier schedules; with a null previous schedule, ToSchedule
            // has no base or completion time to carry over.
            var previousDownloadSchedule = previousNetworkInfo != null ? previousNetworkInfo.DownloadSchedule : null;
            var previousExportSchedule = previousNetworkInfo != null ? previousNetworkInfo.ExportSchedule : null;

			// An invalid schedule (ScheduleType or Frequency of 0 or below) is skipped rather than
			// rejected, so the rest of the network info is still returned.
			if (networkDto.DownloadSchedule.IsValid()) {
				networkInfo.DownloadSchedule = networkDto.DownloadSchedule.ToSchedule(previousDownloadSchedule);
			}
			if (networkDto.ExportSchedule.IsValid()) {
				networkInfo.ExportSchedule = networkDto.ExportSchedule.ToSchedule(previousExportSchedule);
			}
			return networkInfo;
        }

        #region Properties
        public Guid NetworkId { get; set; }
        public Guid ProjectId { get; set; }

	    public uint? CurrentReadingsAvailable { get; set; }

		[Required] public string Name { get; set; }
		[MaxLength(4000)] public string Description { get; set; }
		public string FirmwareVersion { get; set; }

        [Required]
        public string Address
        {
            get
            {
                return _address ;
            }
            set
            {
                // Null becomes an empty string, and surrounding whitespace is removed: " abc " is
                // stored as "abc" and "   " as "". With its default settings, [Required] rejects
                // the empty string, so a null or blank address fails that validation when it runs.
                _address = value == null ? "" : value.Trim();
            }
        }

        public ScheduleDto DownloadSchedule { get; set; }

        /// <summary>
        /// [Required] on a non-nullable uint always passes because the value cannot be null; an
        /// omitted value simply reads as 0.
        /// </summary>
        [Required]
        public uint SerialNumber { get; set; }

        [Required]
        public NetworkSettings Settings { get; set; }

        [Required]
		public uint LastReadAddress { get; private set; }

		public bool Enabled { get; set; }

		public ScheduleDto ExportSchedule { get; set; }

		public string ExportPath { get; set; }
		public bool ExportQuotes { get; set; }
		public string NetworkTimeInNetworkTZ { get; set; }
	    public string DiscoveryStatus { get; set; }
	    public string TimezoneId { get; set; }

	    #endregion

    }

}
