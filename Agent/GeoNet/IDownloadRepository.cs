/*
 * Declares storage for download records, each one fetched, upserted or deleted by its host's Guid.
 */
using Agent.GeoNet.General;
using System;

namespace Agent.GeoNet
{
    public interface IDownloadRepository
    {
        Download GetDownloadInfo(Guid hostId);
        void UpsertDownloadInfo(Download download);
        void DeleteDownloadInfo(Guid hostId);
    }
}
