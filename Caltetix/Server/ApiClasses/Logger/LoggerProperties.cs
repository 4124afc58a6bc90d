/*
 * Maps the properties block of a logger or of a network entry: channel count, type descriptions,
 * timestamps, model, gateway, and nested firmware, ISM and network module details. ToString prints
 * one labelled line per field.
 */
using System;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class LoggerProperties
    {
        [JsonProperty("channels")]
        public int Channels { get; set; }

        [JsonProperty("dataType")]
        public string DataType { get; set; }

        [JsonProperty("dataTypeDescription")]
        public string DataTypeDescription { get; set; }

        [JsonProperty("firmware")]
        public FirmwareDetails Firmware { get; set; }

        [JsonProperty("gateway")]
        public string Gateway { get; set; }

        [JsonProperty("ism")]
        public IsmProperties Ism { get; set; }

        /// <summary>
        /// This is non-nullable, so a missing key leaves DateTime.MinValue for
        /// Logger.LastSuccessfullPollTime, while a JSON null fails deserialization.
        /// </summary>
        [JsonProperty("lastComm")]
        public DateTime LastComm { get; set; }

        /// <summary>
        /// Logger.LastGoodDataTime reads this value, and a missing key gives the same default.
        /// </summary>
        [JsonProperty("lastObservation")]
        public DateTime LastObservation { get; set; }

        [JsonProperty("lastUpdate")]
        public DateTime LastUpdate { get; set; }

        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("networkModule")]
        public NetworkModule NetworkModule { get; set; }

        [JsonProperty("nodeType")]
        public string NodeType { get; set; }

        [JsonProperty("nodeTypeDescription")]
        public string NodeTypeDescription { get; set; }

        public override string ToString()
        {
            // IsmProperties has no ToString override, so the Ism line shows its full type name
            // when present; the date lines use the current culture's format.
            return $"Channels: {Channels}\n" +
                $"DataType: {DataType}\n" +
                $"DataTypeDescription: {DataTypeDescription}\n" +
                $"Firmware: {Firmware?.ToString() ?? "null" }\n" +
                $"Gateway: {Gateway}\n" +
                $"Ism: {Ism?.ToString() ?? "null"}\n" +
                $"LastComm: {LastComm}\n" +
                $"LastObservation: {LastObservation}\n" +
                $"LastUpdate: {LastUpdate}\n" +
                $"Model: {Model}\n" +
                $"NetworkModule: {NetworkModule?.ToString() ?? "null"}\n" +
                $"NodeType: {NodeType}\n" +
                $"NodeTypeDescription: {NodeTypeDescription}\n";
        }

    }
}
