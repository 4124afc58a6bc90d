/*
 * Removes a sensor host and the records that hang off it, all keyed by one host id fixed at
 * construction. Delete runs the steps in a set order: download info, then each sensor's alerts,
 * export entry and sensor record, then the host's charts, then its sensor collections, and last
 * the host record itself. Dependent records are therefore gone before the host row is removed.
 * Each step goes through its own repository, and nothing here wraps the steps in a transaction, so
 * a failure part way leaves the earlier deletions in place.
 */
using System;
using Agent.Core.Alerts;
using Agent.Core.SensorNetworks;
using GarveVio.Api;
using System.Linq;

namespace Agent.GeoNet.General
{
    public class DeleteHost
    {
        private readonly IDownloadRepository _downloadRepository;
        private readonly ISensorHostInfoRepository _hostRepository;
        private readonly IGeonetSensorInfoRepository _geoNetSensorInfoRepository;
        private readonly IGeoNetSeriesAssignmentInfoRepository _seriesAssignmentRepository;
        private readonly ISensorHostAlertInfoRepository _geoNetAlertInfoRepository;
        /// <summary>
        /// The only host this instance acts on; every step of Delete passes this id along.
        /// </summary>
        private readonly Guid _hostId;

        public DeleteHost(IDownloadRepository downloadRepository,
            ISensorHostInfoRepository hostRepository,
            IGeonetSensorInfoRepository geoNetSensorInfoRepository,
            IGeoNetSeriesAssignmentInfoRepository seriesAssignmentRepository,
            ISensorHostAlertInfoRepository geoNetAlertInfoRepository,
            Guid hostId)
        {
            _downloadRepository = downloadRepository;
            _hostRepository = hostRepository;
            _geoNetSensorInfoRepository = geoNetSensorInfoRepository;
            _seriesAssignmentRepository = seriesAssignmentRepository;
            _geoNetAlertInfoRepository = geoNetAlertInfoRepository;
            _hostId = hostId;
        }

        /// <summary>
        /// Call order matters: everything that refers to the host goes first and the host record
        /// goes last.
        /// </summary>
        public void Delete()
        {
            _downloadRepository.DeleteDownloadInfo(_hostId);
            DeleteSensors(_hostId);
            DeleteCharts(_hostId);
            DeleteCollections(_hostId);
            _hostRepository.DeleteHostInfo(_hostId);
        }

        /// <summary>
        /// For each sensor on the node, its alerts and export entry are deleted before the sensor
        /// info record they refer to.
        /// </summary>
        private void DeleteSensors(Guid hostId)
        {
            var sensorList = _geoNetSensorInfoRepository.GetSensorInfoForNode(hostId);
            foreach (var sensor in sensorList)
            {
                _geoNetAlertInfoRepository.DeleteAlertsForSensor(sensor.SensorInfoId);
                _geoNetSensorInfoRepository.DeleteSensorExport(sensor.SensorInfoId);
                _geoNetSensorInfoRepository.DeleteSensorInfo(sensor.SensorInfoId);
            }
        }

        /// <summary>
        /// Charts are fetched across all hosts and filtered here by NodeId, so the cost grows with
        /// the total number of charts, not just this host's.
        /// </summary>
        private void DeleteCharts(Guid hostId)
        {
            var chartList = _seriesAssignmentRepository.GetAllCharts();
            var hostCharts = chartList.Where(c => c.NodeId == hostId);
            foreach (var chart in hostCharts)
            {
                _seriesAssignmentRepository.DeleteChart(chart.Id);
            }
        }

        /// <summary>
        /// Expects every collection returned for the node to carry a CollectionId; reading .Value
        /// on a null one throws InvalidOperationException.
        /// </summary>
        private void DeleteCollections(Guid hostId)
        {
            var collectionList = _geoNetSensorInfoRepository.GetSensorCollectionsForNode(hostId);
            foreach (var collection in collectionList)
            {
                _geoNetSensorInfoRepository.DeleteSensorCollection(collection.CollectionId.Value);
            }
        }

    }
}
