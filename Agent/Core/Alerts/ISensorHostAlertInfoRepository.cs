/*
 * Storage contract for alert rules: fetch all rules, a sensor's rules or one by id; upsert; delete
 * one rule or every rule of a sensor; and read an integer version.
 */
using System;

namespace Agent.Core.Alerts
{
    public interface ISensorHostAlertInfoRepository
    {
        int GetVersion();
        ISensorHostAlertInfo[] GetAllAlertInfos();
        ISensorHostAlertInfo[] GetAlertInfos(Guid sensorId);
        ISensorHostAlertInfo GetAlertInfo(Guid alertId);
        void DeleteAlertInfo(Guid alertInfoId);
        void DeleteAlertInfo(ISensorHostAlertInfo alertInfo);
        void UpsertAlertInfo(ISensorHostAlertInfo alertInfo);
        void DeleteAlertsForSensor(Guid sensorId);
    }
}
