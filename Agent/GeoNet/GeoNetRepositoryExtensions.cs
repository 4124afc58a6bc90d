/*
 * Looks up the node-type host infos registered under the given network's serial number, passing
 * both values as strings.
 */
using Agent.Core.SensorNetworks;

namespace Agent.GeoNet
{
    public static class GeoNetRepositoryExtensions
    {
        public static ISensorHostInfo[] GetNodeInfos(this ISensorHostInfoRepository repository, IGeoNetSensorNetworkInfo networkInfo)
        {
            return repository.GetHostInfos(HostType.Node.ToString(), networkInfo.SerialNumber.ToString());
        }
    }
}
