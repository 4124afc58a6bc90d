/*
 * Reports a host's download progress to the HTTP API. The LCHostReader constructor sets IsPolling
 * to true, takes UnreadArrays from the reader and copies the counters from the reader's Download.
 * The Download constructor sets IsPolling to false and UnreadArrays to 0. The parameterless
 * constructor leaves every property at its default.
 */
using System;
using Agent.GeoNet.LC4;
using Agent.GeoNet.General;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class PollHostStatusDto
    {
        public bool IsPolling { get; set; }
        public uint LastReadArray { get; set; }
        public uint UnreadArrays { get; set; }

        public uint NumberOfArraysRead { get; set; }
        public DateTime LastUpdated { get; set; }
        public string Message { get; set; }

        public PollHostStatusDto()
        {
        }

        public PollHostStatusDto(LCHostReader reader)
        {
            IsPolling = true;
            LastReadArray = reader.Download.LastReadArray;
            LastUpdated = reader.Download.LastUpdated;
            NumberOfArraysRead = reader.Download.NumberOfArraysRead;
            Message = reader.Download.Message;
            UnreadArrays = reader.UnreadArrays;
        }

        public PollHostStatusDto(Download download)
        {
            IsPolling = false;
            LastReadArray = download.LastReadArray;
            LastUpdated = download.LastUpdated;
            NumberOfArraysRead = download.NumberOfArraysRead;
            Message = download.Message;
            UnreadArrays = 0;
        }
    }
}
