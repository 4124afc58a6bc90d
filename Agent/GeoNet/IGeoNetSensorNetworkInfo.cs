/*
 * Describes one sensor network's settings as read-write properties: identity, radio address,
 * connection, export and download schedules, download progress counters, scan and deploy periods,
 * timezone and further settings.
 */
using System;
using Agent.Core.SensorNetworks;
using GarveVio.Proxy;

namespace Agent.GeoNet
{
    public interface IGeoNetSensorNetworkInfo
	{
		Guid ProjectId { get; set; }
		Guid NetworkId { get; set; }
		uint SerialNumber { get; set; }
		string Name { get; set; }
		string Description { get; set; }
		string FirmwareVersion { get; set; }
		ulong RadioAddress { get; set; }
		uint LastReadArray { get; set; }
		Schedule ExportSchedule { get; set; }
		String ExportPath { get; set; }
		Boolean ExportQuotes { get; set; }
		string Connection { get; set; }
		/// <summary>
		/// These two counters and the two minute periods are nullable, so each may hold no value.
		/// </summary>
		uint? DownloadTotal { get; set; }
		uint? DownloadCompleted { get; set; }
		Schedule DownloadSchedule { get; set; }
		uint? DeployPeriodMinutes { get; set; }
		uint? ScanRateMinutes { get; set; }
		bool Enabled { get; set; }
		/// <summary>
		/// The timezone is stored as a string id, so callers have to resolve it themselves.
		/// </summary>
		string TimezoneId { get; set; }
		NetworkSettings Settings { get; set; }
	}
}
