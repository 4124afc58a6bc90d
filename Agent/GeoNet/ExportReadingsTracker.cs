/*
 * Decides whether a network's export file may lack readings that arrived after it was written but
 * carry earlier timestamps. UpdateEntry stores, per network and only in memory, a snapshot of the
 * file's length and the repository's current maximum reading ID. ExportFileIsMissingReadings
 * compares the file on disk with that snapshot. It drops the entry if the path changed, the file
 * is gone or its length differs. Otherwise it asks for readings newer than the snapshot ID from
 * the network's exported hosts. A check can only return true after UpdateEntry has stored an entry
 * for that network and file.
 */
using Agent.Core.Logging;
using Agent.Core.SensorNetworks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agent.GeoNet
{
	public class ExportReadingsTracker
	{
		/// <summary>
		/// One snapshot per network ID; a new tracker starts empty, so every check returns false
		/// until UpdateEntry has run for that network.
		/// </summary>
		private readonly Dictionary<Guid, ExportFileInfo> fileInfos = new Dictionary<Guid, ExportFileInfo>();
		private readonly IGeonetSensorInfoRepository sensorRepository;
		private readonly ISensorHostReadingRepository readingRepository;
		private const string ClassName = "ExportReadingsTracker";

		public ExportReadingsTracker(IGeonetSensorInfoRepository sensorRepository, ISensorHostReadingRepository readingRepository)
		{
			this.sensorRepository = sensorRepository;
			this.readingRepository = readingRepository;
		}

		public bool ExportFileIsMissingReadings(Guid networkId, string filePath, DateTime lastReadingDateUtc)
		{
			// With no snapshot there is nothing to compare against, so the file is not reported as
			// missing readings.
			if (!fileInfos.TryGetValue(networkId, out ExportFileInfo info))
			{
				return false;
			}

			// A different path means the snapshot describes another file, so it is discarded
			// rather than compared.
			if (info.filePath != filePath)
			{
				ClearEntry(networkId);
				return false;
			}

			var file = new System.IO.FileInfo(filePath);
			// A changed length shows the file was rewritten or extended since the snapshot, which
			// makes the stored reading ID meaningless for it.
			if (!file.Exists || (ulong)file.Length != info.length)
			{
				ClearEntry(networkId);
				return false;
			}

			return NewReadingsWithOldDate(networkId, info, lastReadingDateUtc);
		}

		public void ClearEntry(Guid networkId)
		{
			ApplicationLog.UseGlobalLogger(MessageLevel.TRACE, ClassName, $"ExportReadingsTracker: remove entry for network {networkId}");
			fileInfos.Remove(networkId);
		}

		public void UpdateEntry(Guid networkId, string filePath)
		{
			if (!System.IO.File.Exists(filePath))
			{
				ClearEntry(networkId);
				return;
			}

			if (!fileInfos.TryGetValue(networkId, out ExportFileInfo info))
			{
				ApplicationLog.UseGlobalLogger(MessageLevel.TRACE, ClassName, $"ExportReadingsTracker: creating new entry for network {networkId}");
				fileInfos[networkId] = new ExportFileInfo(filePath, 0, 0);
				info = fileInfos[networkId];
			}

			ApplicationLog.UseGlobalLogger(MessageLevel.TRACE, ClassName, $"ExportReadingsTracker: update entry for network {networkId}");

			// GetMaxReadingId returns null when there are no readings; storing 0 makes the later
			// query start from the beginning.
			info.lastReadingId = readingRepository.GetMaxReadingId() ?? 0;

			var file = new System.IO.FileInfo(filePath);
			info.length = (ulong)file.Length;
		}

		/// <summary>
		/// Returns true at the first reading with an ID above the snapshot whose Time is earlier
		/// than the file's last date. For example, if the last date is 10:00 and a newer reading is
		/// stamped 09:55, it returns true. Readings at or after 10:00 are ignored.
		/// </summary>
		private bool NewReadingsWithOldDate(Guid networkId, ExportFileInfo exportFileInfo, DateTime lastReadingDateUtc)
		{
			var exportedHostIds = sensorRepository
				.GetSensorsForExportByNetwork(networkId)
				.Select(se => se.HostId);
            // Several exported sensors can share a host, so the set removes duplicate host IDs
            // before the query.
            var hostIds = new HashSet<Guid>(exportedHostIds);
            var newReadings = readingRepository.GetReadingsAfterReadingId<global::GarveVio.Proxy.StorageClasses.GeoNetFullDataReading>(exportFileInfo.lastReadingId, hostIds.ToList());
			foreach (var reading in newReadings)
			{
				if (reading.Time < lastReadingDateUtc)
				{
					string message = $"Export: old reading at {reading.Time} received from logger '{reading.SerialNumber}'.  Last date in export file is {lastReadingDateUtc} UTC.  ";
					ApplicationLog.UseGlobalLogger(MessageLevel.TRACE, ClassName, message);
					return true;
				}
			}
			return false;
		}
	}
}
