using System;

namespace GarveVio.Proxy.StorageClasses
{
    /// <summary>
    /// The bit fields of a node's configuration word, decoded for the node's firmware version.
    /// </summary>
    public abstract class ConfigInfo
    {
        /// <summary>
        /// The node type held in the top four bits of the configuration word.
        /// </summary>
        public enum FirmwareNodeType
        {
            Single,
            Mux,
            Sixteen,
            MEMS,
            MEMSX,
            Supervisor,
            FormelNode,
            SIBNode,
            FusionNode,
            FormelInDtmNode,
            PfidNode,
            UNUSED = 15
        }

        /// <summary>
        /// The decoder for a firmware version. The layout of version 768 is the only one known, so
        /// it also reads the words of earlier firmware.
        /// </summary>
        public static ConfigInfo ConfigInfoFactory(uint version, ushort configuration)
        {
            return new ConfigInfo768(configuration);
        }

        public abstract bool IsNetSuper { get; set; }
        public abstract bool Boost { get; set; }
        public abstract bool Test { get; set; }
        public abstract bool Modbus { get; set; }
        public abstract bool OffScan { get; set; }
        public abstract bool AuxBat { get; set; }
        public abstract uint DebugLevel { get; set; }
        public abstract uint LPMExitCode { get; set; }
        public abstract bool Mux { get; set; }
        public abstract bool Hz900 { get; set; }
        public abstract ushort Value { get; set; }

        public abstract FirmwareNodeType GetFirmwareNodeType();

        /// <summary>
        /// The 16 bits, most significant first, in groups of four: 0x1389 gives
        /// "0001 0011 1000 1001".
        /// </summary>
        protected static string PrintAsBinary(ushort value)
        {
            var bits = Convert.ToString(value, 2).PadLeft(16, '0');
            return string.Join(" ", bits.Substring(0, 4), bits.Substring(4, 4), bits.Substring(8, 4), bits.Substring(12, 4));
        }
    }
}
