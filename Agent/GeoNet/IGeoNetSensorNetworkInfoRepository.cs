/*
 * Declares persistence for network settings keyed by network Guid, covering upsert, delete,
 * poll-time updates, a version number and conversion of partial raw MEMS data.
 */
using System;
using System.Collections.Generic;
using Agent.Core.SensorNetworks;

namespace Agent.GeoNet
{
    public interface IGeoNetSensorNetworkInfoRepository
	{
		IGeoNetSensorNetworkInfo[] GetAllNetworkInfos();
		IGeoNetSensorNetworkInfo GetNetworkInfo(Guid networkId);
		void UpsertNetworkInfo(IGeoNetSensorNetworkInfo networkInfo);
		void UpdateLastPollTime(Guid networkId, DateTime lastPollCompleted);
		void DeleteNetworkInfo(Guid networkId);
		int GetVersion();
		/// <summary>
		/// The overloads differ only in whether a list of sensor hosts is passed in.
		/// </summary>
		void ConvertMEMSPartialRawDataToObservations();
		void ConvertMEMSPartialRawDataToObservations(List<ISensorHostInfo> sensorHostInfos);
	}
}
