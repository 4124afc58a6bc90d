/*
 * Base for timer-driven export services: it gives subclasses repository access and a way to
 * collect a host's exported data series for a time range. Repositories are not held in fields;
 * each property asks the service bus for the dependency resolver and resolves the interface on
 * every access. GetDataSeriesForRange gathers the host's export sensors, loads each sensor's info
 * and series assignments, and passes them to ReadDataSeries to read the range.
 * DefaultExportDirectoryPath is static and makes sure the export folder exists before returning
 * it.
 */
using Agent.Core.Services;
using Agent.Core.SensorNetworks;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using System;
using Agent.Core.Settings;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Agent.GeoNet.General
{
    public abstract class ExportServiceBase : TimerServiceBase
    {
        /// <summary>
        /// Public counters that callers can set to track export progress across hosts; nothing in
        /// this class changes them.
        /// </summary>
        public uint NumberOfHostsToExport { get; set; }
        public uint HostsExportedSoFar { get; set; }
        /// <summary>
        /// Looked up from the service bus on every read, so it reflects whatever resolver is
        /// registered at call time.
        /// </summary>
        protected IDependencyResolver DependencyResolver
        {
            get
            {
                return ServiceBus.GetService<IDependencyResolver>();
            }
        }

        protected ISensorHostReadingRepository ReadingRepository
        {
            get { return DependencyResolver.Resolve<ISensorHostReadingRepository>(); }
        }

        protected ISensorHostInfoRepository SensorHostInfoRepository
        {
            get { return DependencyResolver.Resolve<ISensorHostInfoRepository>(); }
        }

        protected IGeonetSensorInfoRepository SensorInfoRepository
        {
            get { return DependencyResolver.Resolve<IGeonetSensorInfoRepository>(); }
        }
        
        protected IGeoNetSeriesAssignmentInfoRepository SeriesAssignmentRepository
        {
            get { return DependencyResolver.Resolve<IGeoNetSeriesAssignmentInfoRepository>(); }
        }
        
        protected ExportServiceBase(ISettingsProvider settingsProvider)
            : base(settingsProvider)
        {
        }

        /// <summary>
        /// Builds two parallel inputs from the host's export list: the sensor infos and the
        /// combined series assignments of all those sensors. With two export sensors having three
        /// and two assignments, the reader gets two sensor infos and five assignments. Previous
        /// readings are not requested and array datasets are, and the returned list is copied to an
        /// array. An empty export list passes empty inputs through.
        /// </summary>
        protected DataSeries[] GetDataSeriesForRange( ISensorHostInfo sensorHost, 
            DateTime rangeStartUtc, 
            DateTime rangeEndUtc )
        {
            var assignmentInfoList = new List<IGeoNetSeriesAssignmentInfo>();
            var sensorExportList = SensorInfoRepository.GetSensorsForExportByHost( sensorHost.HostId );

            List<IGeoNetSensorInfo> sensorInfoList = new List<IGeoNetSensorInfo>();

            foreach ( var sensor in sensorExportList )
            {
                sensorInfoList.Add( SensorInfoRepository.GetSensorInfo( sensor.SensorId ) );

                var list = SeriesAssignmentRepository.GetAssignmentsForSensor( sensor.SensorId );
                foreach ( var a in list )
                {
                    assignmentInfoList.Add( a );
                }
            }
            var dataSeriesList = ReadDataSeries.GetDataSeriesList( ReadingRepository,
                SensorInfoRepository,
                sensorHost,
                assignmentInfoList,
                sensorInfoList.ToArray(),
                rangeStartUtc,
                rangeEndUtc,
                getPreviousReading: false,
                getArrayDataset: true);

            return dataSeriesList.ToArray();
        }

        /// <summary>
        /// Returns the Export folder below the common application data folder, creating it if needed.
        /// </summary>
        public static string DefaultExportDirectoryPath()
        {
            // CommonApplicationData is the machine-wide data folder, so the path is the same for
            // every user on the machine.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "Caltetix", "GeoNet Agent", "Export");
            if (!Directory.Exists(dir))
            {
                // make sure the data folder exists.
                Directory.CreateDirectory(dir);
            }
            return dir;
        }
    }
}
