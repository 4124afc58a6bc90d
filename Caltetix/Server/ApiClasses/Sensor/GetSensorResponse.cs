/*
 * Maps the getSensor reply. Its result holds the serial id, the sensor type and model, and a
 * configuration whose Location is the same class used by the findSensors and configureSensor
 * requests.
 */
namespace Caltetix.Server.ApiClasses.Sensor
{
    public class GetSensorResponse
    {
        public string jsonrpc { get; set; }
        public int id { get; set; }
        public SensorResult result { get; set; }
    }

    public class SensorResult
    {
        public string serialId { get; set; }
        public SensorProperties properties { get; set; }
        public SensorConfiguration configuration { get; set; }
    }

    public class SensorProperties
    {
        public string sensorType { get; set; }
        public string model { get; set; }
    }

    public class SensorConfiguration
    {
        public Location location { get; set; }
    }
}
