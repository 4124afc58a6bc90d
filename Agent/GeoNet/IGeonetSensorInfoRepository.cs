/*
 * Declares storage for sensor records, sensor collections and each network's sensor export
 * entries, which carry sequence numbers; most lookups take a Guid.
 */
using System;
using System.Collections.Generic;
using GarveVio.Api;

namespace Agent.GeoNet
{
    public interface IGeonetSensorInfoRepository
	{
		IGeoNetSensorInfo[] GetAllSensorInfos();
		IGeoNetSensorInfo[] GetAllAttachedSensorInfos();
		IGeoNetSensorInfo GetSensorInfo(Guid sensorId);
		/// <summary>
		/// Both channel arguments are nullable, so a lookup can be made without one or both.
		/// </summary>
		List<IGeoNetSensorInfo> GetSensorInfosByChannels(Guid HostId, int? loggerChannel, int? sensorChannel);
		List<IGeoNetSensorInfo> GetSensorInfoForNode(Guid nodeId);
		void DeleteSensorInfo(Guid sensorInfoId);
		void UpsertSensorInfo(IGeoNetSensorInfo sensorInfo);
		List<SensorCollection> GetSensorCollectionsForNode(Guid nodeId);
		SensorCollection GetSensorCollectionById(Guid collectionId);
		void UpsertSensorCollection(SensorCollection sensorCollection);
		/// <summary>
		/// Unlike the other delete methods here, this one returns a list of Guids.
		/// </summary>
		List<Guid> DeleteSensorCollection(Guid collectionId);
		int GetVersion();
		List<SensorExport> GetSensorsForExportByNetwork(Guid networkId);
		void DeleteSensorExport(Guid id);
		void DeleteSensorExportForHost(Guid hostId);
		List<IGeoNetSensorInfo> GetSensorsToAddToExport(Guid nodeId);
		void UpsertSensorExport(SensorExport sensorExport);
		/// <summary>
		/// This export entry is addressed by a string id, while DeleteSensorExport takes a Guid.
		/// </summary>
		void UpdateSensorExportSequenceNumber(string id, int sequenceNumber);
		List<SensorExport> GetSensorsForExportByHost(Guid hostId);
		int GetMaxSequenceNumber(Guid networkId);
	}
}
