/*
 * Turns battery counts into volts by host type. Logger hosts already report volts and pass them
 * through. GeoNet nodes above Version 1000 report hundredths of a volt, and older nodes are
 * converted with BitsToVoltsConverter and then doubled.
 */
using Agent.Core.SensorNetworks;
using System;

namespace GarveVio.Api.Converters
{
    public class BatteryVoltageConverter:CustomConverter
    {
        public BatteryVoltageConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
        }

        public override double? Convert(double? counts)
        {
            return UseConverterForHostType(counts, SensorHost.HostType, 
                GeoNetConvert, LC4Convert, LC2Convert);
        }

        private double? GeoNetConvert(double? counts)
        {
            if (SensorHost.Version > 1000)
                return counts/100.0;
                        
            // Resolution is written by CustomConverter.GetHistory from each GeoNet reading before
            // Convert runs, so a direct call with no prior GeoNet reading sees its initial value
            // of 0.
            var converter = new BitsToVoltsConverter(SensorHost, Resolution, 2.5, SensorInfo);
            
            double mult = 2.0;  // mult = 2, when counts are battery voltage
            return mult * converter.Convert(counts);
        }

        private double? LC4Convert(double? volts)
        {
            return volts;
        }

        private double? LC2Convert(double? volts)
        {
            return volts;
        }
    }
}
