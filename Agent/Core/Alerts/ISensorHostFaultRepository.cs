/*
 * Storage contract for faults raised by alert rules: each fault is upserted with a timestamp,
 * bookmark text and owning alert id, and can be counted, listed or deleted per alert.
 */
using System;

namespace Agent.Core.Alerts
{
    public interface ISensorHostFaultRepository
    {
        int GetVersion();
        void UpsertFaultInfo(ISensorHostFaultInfo faultInfo, Int64 timestamp, string bookmark, Guid alertInfo);
        UInt64 GetCountFaults(ISensorHostAlertInfo alertInfo);
        void DeleteFaultInfos(ISensorHostAlertInfo alertInfo);
        void DeleteFaultInfos(Guid alertId);
        ISensorHostFaultInfo[] GetFaultInfos(Guid alertId, Guid sensorId, DateTime start, DateTime end);
        ISensorHostFaultInfo[] GetAllFaultInfos(Guid alertId);
    }
}
