/*
 * Temperature converter that returns counts unchanged. CustomConverter's thermal correction falls
 * back to it for device types other than LC4, LC6_Mems and LC3AVW.
 */
using Agent.Core.SensorNetworks;

namespace GarveVio.Api.Converters
{
    public class LC2TemperatureConverter: TemperatureConverterBase
    {
        public LC2TemperatureConverter(ISensorHostInfo sensorHost, IGeoNetSensorInfo sensorInfo)
            : base(sensorHost, sensorInfo)
        {
        }

        public override double? Convert(double? counts)
        {
            return counts;
        }
    }
}
