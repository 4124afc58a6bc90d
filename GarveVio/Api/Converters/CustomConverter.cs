/*
 * Base for converters that turn raw counts into engineering values. GetHistory drives the
 * pipeline: for each reading it pulls the raw count from the sensor's mapped location, updates
 * Resolution from GeoNet readings and calls the subclass's Convert. It then applies thermal
 * correction from a temperature converter's history, and finally the multiplier and offset.
 * UseConverterForHostType lets subclasses pick one of three functions from the host type string.
 * Resolution is shared state, written by GetHistory and read by subclasses inside the Convert call
 * for the same reading.
 */
using System.Collections.Generic;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using GarveVio.Proxy.StorageClasses;
using Agent.Core.Logging;
using System.Linq;
using System;

namespace GarveVio.Api.Converters
{
    public abstract class CustomConverter
    {
        private const string ClassName = "GeoNet.Api.Converters.CustomConverter";

        protected readonly ISensorHostInfo SensorHost;

        protected readonly IGeoNetSensorInfo SensorInfo;

        protected uint Resolution;

        public abstract double? Convert(double? counts);
        
        protected CustomConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
        {
            SensorHost = sensorHost;
            SensorInfo = sensorInfo;
        }

        /// <summary>
        /// Two-input conversion, used by the thermal correction below. This base version always
        /// throws, so only subclasses that override it can serve there.
        /// </summary>
        public virtual double? Convert(double? input1, double? input2)
        {
            throw new NotImplementedException("This method must be implemented in the concrete class");
        }

        protected double? UseConverterForHostType(double? count, string hostTypeString,
            Func<double?, double?> geoNetFunc, Func<double?, double?> lc4Func, 
            Func<double?, double?> lc2Func)
        {
            HostType hostType;
            // Parsing ignores case, so "node" maps to HostType.Node; an unparsable string throws
            // rather than falling back to a default.
            if (!System.Enum.TryParse(hostTypeString, true, out hostType))
                throw new ApplicationException("UseConverterForHostType: unknown host type: '" + hostTypeString + "'");

            switch (hostType)
            {
                case HostType.Node: return geoNetFunc(count);
                case HostType.Logger4Ch: return lc4Func(count);
                case HostType.Logger2Ch: return lc2Func(count);
                // Any other parsed value, such as a numeric string not matching the three cases,
                // throws.
                default:
                    throw new ApplicationException(
                        "UseConverterForHostType: host type not handled: '" + hostTypeString + "'");
            }
        }

        public virtual List<Agent.Core.Misc.DataPoint> GetHistory(ISensorHostInfo sensorHost, ISensorHostReading[] readings)
        {
            var dataPoints = new List<DataPoint>();
            int bad = 0;
            foreach (var reading in readings)
            {
                var count = SensorInfo.MappingRawDataLocation.GetRawData(reading);
                // Readings with no raw value at this location are skipped, so the result can hold
                // fewer points than there were readings.
                if (count == null)
                {
                    continue;
                }
                if (reading is GeoNetFullDataReading)
                {
                    // Resolution is reset from every GeoNet reading before its Convert call: 4096
                    // when the first raw block's code is 0xf8, otherwise 16384. LC readings leave
                    // the previous value unchanged.
                    Resolution = ((GeoNetFullDataReading)reading).RawDatas[0].Code == 0xf8
                        ? 4096
                        : (uint)16384;
                }

                var dataPoint = new DataPoint
                {
                    TimeStamp = reading.Time,
                    ArrayNumber = reading.ArrayNumber,
                    Data = Convert(count)
                };
                dataPoints.Add(dataPoint);
            }
            if (bad > 0)
                ApplicationLog.UseGlobalLogger(new LogEntry(MessageLevel.Debug,
                    ClassName, $"Host '{sensorHost.SerialNumber}', sensor '{SensorInfo.SeriesDescript.DisplayName}' had {bad} invalid readings that could not be converted"));

            // Order matters: correction works on converted values, and multiplier and offset are
            // applied to the corrected result.
            ApplyTemperatureCorrection(sensorHost, dataPoints, readings);
            ApplyMultiplierAndOffset(dataPoints);

            return dataPoints;
        }

        private void ApplyTemperatureCorrection(ISensorHostInfo sensorHost, 
            List<DataPoint> history, ISensorHostReading[] readings)
        {          
            // Correction is skipped when thermal zero is off or when output is raw bits.
            if (!SensorInfo.ThermalZeroEnabled || SensorInfo.OutputUnits == Units.Bits)
                return;

            // A default sensor info for the host is pointed at the thermistor paired with this
            // sensor's raw location and set to Celsius, so the temperature converter yields
            // degrees C.
            var tempSensorInfo = GeoNetSensorInfo.GetDefaultSensorInfo(sensorHost, null);
            tempSensorInfo.OutputUnits = Units.Celsius;

            var tempMaping = MultiChannelReadings.ChannelMaps.GetThermForReading(sensorHost.DeviceType,
                    SensorInfo.MappingRawDataLocation);
                if (tempMaping == null)
                    throw new ApplicationException("ApplyTemperatureCorrection: sensor has thermal zero enabled, but " +
                                                   $"no thermal location for {SensorInfo.MappingRawDataLocation.Name}");
                tempSensorInfo.MappingRawDataLocation = tempMaping;

            TemperatureConverterBase tempConverter;
                // LC4 and LC6_Mems use the sensor thermistor converter, LC3AVW uses the AVW
                // converter, and every other device type falls back to the LC2 pass-through.
                if (sensorHost.DeviceType == DeviceType.LC4.ToString()
                    || sensorHost.DeviceType == DeviceType.LC6_Mems.ToString())
                    tempConverter = new SensorTemperatureConverter(SensorHost, tempSensorInfo);
                else if (sensorHost.DeviceType == DeviceType.LC3AVW.ToString())
                    tempConverter = new AVWTemperatureConverter(SensorHost, tempSensorInfo);
                else
                    tempConverter = new LC2TemperatureConverter(SensorHost, tempSensorInfo);

                // Temperature points come from the same readings through the same base GetHistory,
                // so its skipping and Resolution rules apply to them too.
                var tempDataPoints = tempConverter.GetHistory(sensorHost, readings);
                
            var thermalCorrectionConverter = new ThermCorrectionConverter(SensorHost, SensorInfo);
            foreach (var point in history)
            {
                // Points are paired by exact timestamp with a linear search per point; a point
                // with no matching temperature is left uncorrected.
                var tempPoint = tempDataPoints.FirstOrDefault(o => o.TimeStamp == point.TimeStamp);
                if(tempPoint!=null)
                    point.Data = thermalCorrectionConverter.Convert(point.Data, tempPoint.Data);
            }
        }

        private void ApplyMultiplierAndOffset(IEnumerable<DataPoint> linearSeries)
        {
            // Only series whose descriptor is the calculated Reading get scaled. Example: Data 10,
            // Multiplier 2 and Offset 1 gives 21, and a null Data stays null.
            if (SensorInfo.SeriesDescript.Id != Api.SeriesDescriptors.Calculation.Reading)
                return;
            foreach (var dataPoint in linearSeries)
            {
                dataPoint.Data = (dataPoint.Data * SensorInfo.Multiplier) + SensorInfo.Offset;
            }
        }
    }
}
