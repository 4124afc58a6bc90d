/*
 * Adapts a logger record parsed from the server to the ISensorHostInfo interface. Network, serial
 * id, properties and configuration come from JSON keys, while the host, project, naming, type and
 * channel members carry no JsonProperty attribute. Several interface members read through
 * Properties and reject writes, so Properties must be set before those members are read.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using Agent.Core.SensorNetworks;
using Newtonsoft.Json;

namespace Caltetix.Server.ApiClasses.Logger
{
    public class Logger: ISensorHostInfo
    {
        /// <summary>Cache of object, to be used  with last command response</summary>
        private string AsJsonString;

        [JsonProperty("network")]
        public Network[] Network { get; set; }

        [JsonProperty("serialId")]
        public string SerialId { get; set; }

        [JsonProperty("properties")]
        public LoggerProperties Properties { get; set; }

        [JsonProperty("configuration")]
        public LoggerConfig Configuration { get; set; }

        public Guid HostId { get; set; }
        public Guid? ProjectId { get; set; }

        /// <summary>
        /// Returns Properties.LastComm and throws ApplicationException on set, so assigning poll
        /// times through the interface fails at runtime; a null Properties gives
        /// NullReferenceException.
        /// </summary>
        public DateTime LastSuccessfullPollTime
        {
            get
            {
                return Properties.LastComm;
            }
            set
            {
                throw new ApplicationException("should not be setting");
            }
        }

        /// <summary>
        /// Backed by Properties.LastObservation, with the same rule that writes throw.
        /// </summary>
        public DateTime LastGoodDataTime
        {
            get
            {
                return Properties.LastObservation;
            }
            set
            {
                throw new ApplicationException("should not be setting");
            }
        }

        public uint ReadingsAvailable { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Alias for SerialId with no setter.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                return SerialId;
            }
        }

        public string HostType { get; set; }
        public string HostSubType { get; set; }
        public string DeviceType { get; set; }
        public ushort Version { get; set; }
        public long? StartSliderDate { get; set; }
        public long? EndSliderDate { get; set; }
        public string TemplateName { get; set; }

        public DeviceType DeviceTypeAsEnum()
        {
            throw new NotSupportedException();
        }

        public bool IsLC2()
        {
            return false;
        }

        /// <summary>
        /// Backed by Properties.Model; assignment throws.
        /// </summary>
        public string Model {
            get
            {
                return Properties.Model;
            }
            set
            {
                throw new ApplicationException("should not be setting model");
            }
        }

        public int MinChannel { get; set; }

        public int MaxChannel { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine ("serialId=" + SerialId);
            // Configuration, Properties and Network must be non-null here, while absent blocks
            // nested inside them print as "null".
            sb.AppendLine("Configuration=" + Configuration.ToString());
            sb.AppendLine("Properties=" + Properties.ToString());

            // Each network entry adds its own text block, and an empty array adds nothing.
            foreach (var network in Network)
                sb.AppendLine(network.ToString());

            return sb.ToString();
        }

    }


}
