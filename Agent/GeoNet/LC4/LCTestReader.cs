/*
 * Takes a single reading from an LC proxy and back-converts it with the host's sensors. It also
 * turns stored readings into data series, using the host's converter and the series assignments of
 * every sensor. The constructor loads the sensor list once for the back-converter, while
 * GetDataSeries reloads the sensors on each call.
 */
using Agent.Core.SensorNetworks;
using System.Collections.Generic;
using System.Linq;
using GarveVio.Api;
using GarveVio.Api.MultiChannelReadings;
using Agent.GeoNet.General;
using Agent.GeoNet.LC2;

namespace Agent.GeoNet.LC4
{
    public class LCTestReader
    {
        private readonly LCSensorHostInfo _host;
        private readonly IGeonetSensorInfoRepository _sensorRepository;
        private readonly IGeoNetSeriesAssignmentInfoRepository _assignmentRepository;

        private readonly LC2BackConverter _backConverter;

        public LCTestReader(
            LCSensorHostInfo host, 
            IGeonetSensorInfoRepository sensorRepository, 
            IGeoNetSeriesAssignmentInfoRepository assignmentRepository)
        {
            _host = host;
            _sensorRepository = sensorRepository;
            _assignmentRepository = assignmentRepository;
            var sensors = _sensorRepository.GetSensorInfoForNode(_host.HostId).ToList();
            _backConverter = new LC2BackConverter(sensors, _host);
        }

        public LCDataReading GetReading(ILCProxy lcProxy)
        {
            var lcReading = lcProxy.TakeXReading().GetLCDataReading(_host.HostId);
            return _backConverter.BackConvert(lcReading);
        }

        public List<DataSeries> GetDataSeries(List<ISensorHostReading> readings)
        {
            var sensors = _sensorRepository.GetSensorInfoForNode(_host.HostId);

            // First throws InvalidOperationException if the host has no sensors. The collection
            // comes from the first sensor only; when that sensor has no collection id, an empty
            // collection is used.
            var firstSensor = sensors.First();
            var sensorCollection = firstSensor.CollectionId == null
                ? new SensorCollection()
                : _sensorRepository.GetSensorCollectionById(firstSensor.CollectionId.Value);

            var converter = GeoNetApi.GetConverter(_host, sensorCollection);

            var assignments = new List<IGeoNetSeriesAssignmentInfo>();
            // Assignments from all sensors are combined into one list for the converter.
            foreach (var sensor in sensors)
            {
                 assignments.AddRange(_assignmentRepository.GetAssignmentsForSensor(sensor.SensorInfoId));
            }


            return converter.ConvertDataArrays(readings, assignments, sensors, true);
        }
    }
}
