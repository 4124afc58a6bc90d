/*
 * Copies a sensor network, a group of LC2 hosts or a single host, with the data attached to those
 * hosts, from one repository set into another. Every write is an upsert into the destination, and
 * the source repositories are only read. Transfer chooses the hosts and reassigns their project
 * ID. TransferRelatedInfo then copies sensors, alerts, series assignments and charts, download
 * info, optional readings, sensor exports and sensor collections for those hosts. The steps run in
 * a fixed order because later steps depend on what earlier steps return: alerts are filtered by
 * the sensor IDs from the sensor copy, and chart links use the assignment IDs returned by the
 * destination.
 */
using GarveVio.Api;
using GarveVio.Proxy;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Agent.Core.Alerts;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.General;
using System.Collections.Concurrent;

namespace Agent.GeoNet
{
	public class GeoNetDBDumpLoad
	{
		private readonly IRepositoriesHolder _sourceRepos;
		private readonly IRepositoriesHolder _destinationRepos;

		public GeoNetDBDumpLoad(IRepositoriesHolder sourceRepos, IRepositoriesHolder destinationRepos)
		{
			_sourceRepos = sourceRepos;
			_destinationRepos = destinationRepos;
		}

		/// <summary>
		/// With allGateways set, sourceId is matched against ProjectId for every network. Otherwise
		/// it is first tried as a network ID. If no network matches, it is passed as the last
		/// filter to the LC2 host query when allLC2s is set, or looked up as a single host ID. In
		/// that single-host case, an ID that is not found throws ApplicationException. A matching
		/// network takes precedence over allLC2s.
		/// </summary>
		public void Transfer(Guid sourceId, Guid destinationProjectId, bool includeReadings, bool allLC2s, bool allGateways, bool transferOnlyNetworkSettings)
		{
			ISensorHostInfo[] hostInfos = null;
			var networkInfoRepo = _destinationRepos.NetworkInfoRepository;

			if (allGateways)
			{
				var sourceNetworkInfos = _sourceRepos.NetworkInfoRepository.GetAllNetworkInfos()
					.Where(network => network.ProjectId == sourceId)
					.ToList();
				foreach (var networkInfo in sourceNetworkInfos)
				{
					// The project ID is changed on the loaded object before the upsert, so only
					// the destination receives the new project.
					networkInfo.ProjectId = destinationProjectId;
					networkInfoRepo.UpsertNetworkInfo(networkInfo);
					TransferSettings(networkInfo.SerialNumber.ToString(), transferOnlyNetworkSettings);
					// Each network's gateway hosts are copied together with their related data
					// inside the loop, so hostInfos only ever holds the current network's hosts.
					hostInfos = DumpHostInfos(networkInfo);
					TransferRelatedInfo(hostInfos, includeReadings);
				}
			}
			else
			{
				var networkInfoSource = _sourceRepos.NetworkInfoRepository.GetNetworkInfo(sourceId);
				if (networkInfoSource != null)
				{
					networkInfoSource.Connection = networkInfoSource.Connection;
					networkInfoSource.ProjectId = destinationProjectId;
					networkInfoRepo.UpsertNetworkInfo(networkInfoSource);
					TransferSettings(networkInfoSource.SerialNumber.ToString(), transferOnlyNetworkSettings);

					hostInfos = DumpHostInfos(networkInfoSource);
					TransferRelatedInfo(hostInfos, includeReadings);
					// Returning here keeps a found network from also being treated as an LC2
					// filter or a host ID below.
					return;
				}
				if (allLC2s)
				{
					hostInfos = _sourceRepos.SensorHostInfoRepository.GetHostInfos(HostType.LC2.ToString(), null, sourceId);
				}
				else
				{
					var hostInfoSource = _sourceRepos.SensorHostInfoRepository.GetHostInfo(sourceId);
					if (hostInfoSource == null)
						throw new ApplicationException($"GeoNetDBDumpLoad Transfer: ID '{sourceId}' not found in database");

					hostInfos = new ISensorHostInfo[] { hostInfoSource };
				}
				// LC2 and single-host transfers have no network record, so the hosts themselves
				// are moved to the destination project before they are upserted.
				foreach (var hostInfo in hostInfos)
				{
					hostInfo.ProjectId = destinationProjectId;
				}
				_destinationRepos.SensorHostInfoRepository.UpsertHostInfos(hostInfos);
				TransferRelatedInfo(hostInfos, includeReadings);
			}
		}

		private void TransferRelatedInfo(ISensorHostInfo[] hostInfos, bool includeReadings)
		{
			var hostIds = new HashSet<Guid>(hostInfos.Select(hi => hi.HostId));
			var sensors = DumpSensorInfos(hostIds);
			// Alerts are attached to sensors rather than hosts, so this ID set has to come from
			// the sensor copy that runs just before.
			var sensorIds = new HashSet<Guid>(sensors.Select(s => s.SensorInfoId));
			TransferAlerts(sensorIds);
			TransferAssignments(hostIds);
			TransferDownloads(hostIds);
			if (includeReadings)
			{
				TransferSensorReadings(hostInfos);
			}
			TransferSensorExports(hostIds);
			TransferSensorCollections(hostIds);
		}

		private ISensorHostInfo[] DumpHostInfos(IGeoNetSensorNetworkInfo networkInfo)
		{
			// Gateway hosts are looked up by the network serial number, formatted with the
			// invariant culture so the string does not depend on the machine's locale.
			var hostInfos = _sourceRepos.SensorHostInfoRepository.GetHostInfos(HostType.Gateway.ToString(), networkInfo.SerialNumber.ToString(CultureInfo.InvariantCulture));
			_destinationRepos.SensorHostInfoRepository.UpsertHostInfos(hostInfos);
			return hostInfos;
		}

		private IList<IGeoNetSensorInfo> DumpSensorInfos(HashSet<Guid> hostIds)
		{
			// All sensor infos are loaded and then filtered in memory by parent host.
			var sensorInfos = _sourceRepos.SensorInfoRepository.GetAllSensorInfos()
				.Where(si => hostIds.Contains(si.ParentHostId))
				.ToList();
			foreach (var sensorInfo in sensorInfos)
			{
				_destinationRepos.SensorInfoRepository.UpsertSensorInfo(sensorInfo);
			}

			return sensorInfos;
		}

		private void TransferAlerts(HashSet<Guid> sensorIds)
		{
			var alertInfos = _sourceRepos.SensorHostAlertInfoRepository.GetAllAlertInfos()
				.Where(a => sensorIds.Contains(a.SensorInfoId))
				.ToList();
			foreach (var alertInfo in alertInfos)
			{
				_destinationRepos.SensorHostAlertInfoRepository.UpsertAlertInfo(alertInfo);
			}
		}

		private void TransferSensorExports(HashSet<Guid> hostIds)
		{
			foreach (var hostId in hostIds)
			{
				var sensorExports = _sourceRepos.SensorInfoRepository.GetSensorsForExportByHost(hostId);
				foreach (var sensorExport in sensorExports)
				{
					_destinationRepos.SensorInfoRepository.UpsertSensorExport(sensorExport);
				}
			}
		}

		private void TransferSensorCollections(HashSet<Guid> hostIds)
		{
			foreach (var hostId in hostIds)
			{
				var collections = _sourceRepos.SensorInfoRepository.GetSensorCollectionsForNode(hostId);
				foreach (var collection in collections)
				{
					_destinationRepos.SensorInfoRepository.UpsertSensorCollection(collection);
				}
			}
		}

		private void TransferSensorReadings(ISensorHostInfo[] hostInfos)
		{
			foreach (var hostInfo in hostInfos)
			{
				// The MinValue to MaxValue range requests every reading of the host, and the
				// factory uses the host type to choose how readings are read.
				var readings = General.GeoNetFactory.ReadingFactory(hostInfo.HostType, _sourceRepos.SensorHostReadingRepository, hostInfo.HostId, DateTime.MinValue, DateTime.MaxValue);
				_destinationRepos.SensorHostReadingRepository.UpsertReadings(readings);
			}
			// Runs once after all hosts' readings are in the destination, over the whole copied
			// host list.
			_destinationRepos.NetworkInfoRepository.ConvertMEMSPartialRawDataToObservations(hostInfos.ToList());
		}

		private void TransferAssignments(HashSet<Guid> hostIds)
		{
			var assignments = _sourceRepos.SeriesAssignmentInfoRepository.GetAllAssignments();
			// The destination may give an assignment a different ID. This map sends each source ID
			// to the ID that UpsertAssignment returns. For example, if source assignment 7 comes
			// back as 42, a chart link pointing to 7 is rewritten to 42 before it is upserted.
			Dictionary<int, int> assignmentMigrations = new Dictionary<int, int>();
			HashSet<int> assignmentsToDump = new HashSet<int>();
			foreach (var assignment in assignments)
			{
				if (hostIds.Contains(assignment.NodeId))
				{
					assignmentsToDump.Add(assignment.Id);
					assignmentMigrations[assignment.Id] = _destinationRepos.SeriesAssignmentInfoRepository.UpsertAssignment(assignment);
				}
			}
			var assignmentCharts = _sourceRepos.SeriesAssignmentInfoRepository.GetAllAssignmentCharts();
			foreach (var ac in assignmentCharts)
			{
				if (assignmentsToDump.Contains(ac.AssignmentId))
				{
					ac.AssignmentId = assignmentMigrations[ac.AssignmentId];
					_destinationRepos.SeriesAssignmentInfoRepository.UpsertAssignmentChart(ac);
				}
			}
			// Charts are selected by node ID directly and need no ID remapping.
			var charts = _sourceRepos.SeriesAssignmentInfoRepository.GetAllCharts();
			foreach (var c in charts)
			{
				if (hostIds.Contains(c.NodeId))
				{
					_destinationRepos.SeriesAssignmentInfoRepository.UpsertChart(c);
				}
			}
		}

		private void TransferDownloads(HashSet<Guid> hostIds)
		{
			foreach (var h in hostIds)
			{
				var d = _sourceRepos.DownloadRepository.GetDownloadInfo(h);
				// Hosts without download info are skipped.
				if (d != null)
				{
					_destinationRepos.DownloadRepository.UpsertDownloadInfo(d);
				}
			}
		}

		private void TransferSettings(string networtSerialNumber, bool transferOnlyNetworkSettings)
		{
			// Network settings are identified by an owner name generated from the network's serial
			// number.
			var networkClassName = GeoNetSensorNetworkService.GenerateClassName(networtSerialNumber);
			var allSettings = _sourceRepos.SettingsProvider.GetAllSettings();
			foreach (var setting in allSettings)
			{
				// When transferOnlyNetworkSettings is false, every setting in the source is copied
				// whatever its owner. When it is true, only the settings owned by this network are
				// copied.
				if (!transferOnlyNetworkSettings || setting.Owner == networkClassName)
				{
					_destinationRepos.SettingsProvider.UpsertSetting(setting.Owner, setting.AppSetting, setting.Value);
				}
			}
		}
	}

}
