/*
 * Maps the configureSensor reply, with its own jsonrpc and id fields and a result of serial id
 * plus configuration.
 */
namespace Caltetix.Server.ApiClasses.Sensor
{
    public class ConfigureSensorResponse
    {
        public string jsonrpc { get; set; }
        public int id { get; set; }
        public ConfigureResult result { get; set; }
    }

    public class ConfigureResult
    {
        public string serialId { get; set; }
        public SensorConfiguration configuration { get; set; }
    }
}
