using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Core.SensorNetworks;
using Newtonsoft.Json;
using ProtocolHelper.DataFieldTypes;

namespace GarveVio.Proxy.StorageClasses
{
    /// <summary>
    /// One scan of one node: the partial data records of that node that share a sample time. The
    /// base array (code 0xD0, laid out as NodeInfo's payload) carries the node's configuration,
    /// firmware version and array number.
    /// </summary>
    public class GeoNetFullDataReading : ISensorHostReading
    {
        public const ushort BaseArrayCode = 0xD0;

        public GeoNetFullDataReading()
        {
        }

        /// <summary>
        /// Takes serial number and time from the record; the record itself is not added to
        /// RawDatas.
        /// </summary>
        public GeoNetFullDataReading(PartialRawData data)
        {
            SerialNumber = data.SerialNumber;
            Time = data.SampleTime;
        }

        public Guid HostId { get; set; }

        public DateTime Time { get; set; }

        public uint SerialNumber { get; set; }

        public List<PartialRawData> RawDatas { get; set; } = new List<PartialRawData>();

        /// <summary>
        /// Firmware version from the base array, 0 without one.
        /// </summary>
        [JsonIgnore]
        public ushort Version => BaseArrayWord(16);

        /// <summary>
        /// The node's array number from the base array, 0 without one.
        /// </summary>
        [JsonIgnore]
        public uint ArrayNumber => BaseArrayWord(18);

        /// <summary>
        /// The node's configuration word from the base array, decoded for its version.
        /// </summary>
        [JsonIgnore]
        public ConfigInfo ConfigValue => ConfigInfo.ConfigInfoFactory(Version, BaseArrayWord(0));

        public bool HasBaseArray()
        {
            return RawDatas.Any(o => o.Code == BaseArrayCode);
        }

        /// <summary>
        /// Only a reading with its base array can be converted.
        /// </summary>
        public bool IsUsable()
        {
            return HasBaseArray();
        }

        private ushort BaseArrayWord(uint offset)
        {
            var baseArray = RawDatas.FirstOrDefault(o => o.Code == BaseArrayCode);
            if (baseArray == null)
                return 0;
            var field = new UInt16DataField(true);
            field.UnPack(baseArray.RawData, ref offset);
            return field.Value;
        }
    }
}
