/*
 * Holds the result of a device import: a host description prefilled with defaults (a new random
 * host id, the current UTC creation date, a comma export separator, and download and export
 * schedules disabled), plus sensor id and sensor detail lists for the importer to fill.
 */
using System;
using System.Collections.Generic;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.LC4;
using GarveVio.Api;

namespace Agent.GeoNet.LC2
{
    //Basic class to hold info when a device import occurs 
    //simplify object construction w/o all those parameters
    public class ImportedLC2
    {
        public LCSensorHostInfo HostInfo = new LCSensorHostInfo
            {
                HostId = Guid.NewGuid(),
                CreationDate = DateTime.UtcNow,
                HostType = HostType.LCMini.ToString(),
                LogInterval = new GK_LC_Lib.LogInterval(),
                ExportFieldSeparator = ",",
                DownloadSchedule = new Schedule {ScheduleEnabled = false},
                ExportSchedule = new Schedule {ScheduleEnabled = false}
            };

        public List<string> SensorIds = new List<string>();
        public List<GeoNetSensorInfo> Sensors = new List<GeoNetSensorInfo>();

        public ImportedLC2(Guid projectId)
        {
            // The project id is the only host field the constructor sets; every other field keeps
            // its initializer default.
            this.HostInfo.ProjectId = projectId;
        }
    }
}
