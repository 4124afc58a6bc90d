using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// Stored sensor hosts (nodes, loggers), looked up by id, by host type and sub type (for a
    /// GeoNet node the network serial number) and by project.
    /// </summary>
    public interface ISensorHostInfoRepository
    {
        ISensorHostInfo[] GetHostInfos(string hostType, string hostSubType, Guid? projectId = null);
        ISensorHostInfo[] GetHostInfos(string hostType);
        ISensorHostInfo GetHostInfo(Guid hostId);
        ISensorHostInfo[] GetAllButDeletedHostInfos();
        List<ISensorHostInfo> ReallyGetALLHostInfos();
        void UpsertHostInfo(ISensorHostInfo hostInfo);
        void UpsertHostInfos(IEnumerable<ISensorHostInfo> hostInfos);
        /// <summary>
        /// Writes hostInfos; a host whose HostId is among originalHostInfos is first merged with
        /// its stored original.
        /// </summary>
        void MUpsertHostInfos(IEnumerable<ISensorHostInfo> hostInfos, IEnumerable<ISensorHostInfo> originalHostInfos);
        void UpdateHostInfo(ISensorHostInfo hostInfo);
        void DeleteHostInfo(Guid hostId);
        void MarkDeleteHostInfo(ISensorHostInfo hostInfo);
        void ExecuteNonQuery(SQLiteCommand dbCommand, List<SQLiteCommand> cmdList = null);
        int GetVersion();
    }
}
