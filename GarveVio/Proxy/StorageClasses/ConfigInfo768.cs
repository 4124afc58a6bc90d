/*
 * Converts a 16-bit node config word to named flags and back. The Value setter splits the word
 * into ConfigStruct bitfields, each property reads or changes one field, and the Value getter
 * packs the struct back through ToLong. The top four bits hold the node type, which
 * GetFirmwareNodeType maps onto FirmwareNodeType.
 */
using Modbus;
using ProtocolHelper;
using ProtocolHelper.DataFieldTypes;

namespace GarveVio.Proxy.StorageClasses
{
    /// <summary>
    /// This class decodes config information from a number.Version 768.
    /// For reference check Logger iLinkConfig.h and iLinkConfig.cpp and Constuctor.
    /// </summary>
    public sealed class ConfigInfo768 : ConfigInfo
    {
        /// <summary>
        /// Stays a default struct until Value is set, so every flag reads false and NodeType is
        /// zero.
        /// </summary>
        private ConfigStruct _config;

        #region Constructors

        public ConfigInfo768() { }
        public ConfigInfo768(ushort value) { Value = value; }

        #endregion
        #region Properties
        public override bool IsNetSuper
        {
            get { return _config.IsNetSuper == 1; }
            set { _config.IsNetSuper = value ? 1U : 0U; }
        }
        public override bool Boost
        {
            get { return _config.Boost == 1; }
            set { _config.Boost = value ? 1U : 0U; }
        }
        public override bool Test
        {
            get { return _config.Test == 1; }
            set { _config.Test = value ? 1U : 0U; }
        }
        public override bool Modbus
        {
            get { return _config.Modbus == 1; }
            set { _config.Modbus = value ? 1U : 0U; }
        }
        public override bool OffScan
        {
            get { return _config.OffScan == 1; }
            set { _config.OffScan = value ? 1U : 0U; }
        }
        public override bool AuxBat
        {
            get { return _config.AuxBat == 1; }
            set { _config.AuxBat = value ? 1U : 0U; }
        }
        public override uint DebugLevel
        {
            get { return _config.DebugLevel; }
            set { _config.DebugLevel = value; }
        }
        public override uint LPMExitCode
        {
            get { return _config.LPMExitCode; }
            // Only the low three bits are kept to fit the three-bit field, so 9 is stored as 1.
            set { _config.LPMExitCode = value & 0x7; }
        }
        public override bool Mux
        {
            get { return _config.Mux == 1; }
            set { _config.Mux = value ? 1U : 0U; }
        }
        public override bool Hz900
        {
            get { return _config.Hz900 == 1; }
            set { _config.Hz900 = value ? 1U : 0U; }
        }

        public override ushort Value
        {
            get
            {
                // The packed struct is truncated to 16 bits.
                return (ushort)_config.ToLong();
            }
            set
            {
                // Bit layout, lowest first: bits 0-5 are single flags, bit 6 is DebugLevel, bits
                // 7-9 are LPMExitCode, bit 10 is Mux, bit 11 is Hz900 and bits 12-15 are NodeType.
                // Example: 0x1385 gives IsNetSuper 1, Test 1, LPMExitCode 7 and NodeType 1, with
                // every other field 0.
                _config = new ConfigStruct
                {
                    IsNetSuper = (value & 0x0001) > 0 ? 1U : 0U,
                    Boost = (value & 0x0002) > 0 ? 1U : 0U,
                    Test = (value & 0x0004) > 0 ? 1U : 0U,
                    Modbus = (value & 0x0008) > 0 ? 1U : 0U,
                    OffScan = (value & 0x0010) > 0 ? 1U : 0U,
                    AuxBat = (value & 0x0020) > 0 ? 1U : 0U,
                    DebugLevel = (value & 0x0040) > 0 ? 1U : 0U,
                    LPMExitCode = (uint)(value & 0x0380) >> 7,
                    Mux = (value & 0x0400) > 0 ? 1U : 0U,
                    Hz900 = (value & 0x0800) > 0 ? 1U : 0U,
                    NodeType = (uint)(value & 0xF000) >> 12
                };
            }
        }

        #endregion

        /// <summary>
        /// struct for 768+ version
        /// </summary>
        private struct ConfigStruct
        {
            #region Fields

            /// <summary>
            /// The field lengths add up to 16 bits and match the masks used by the Value setter.
            /// </summary>
            [BitfieldLength(1)]
            public uint IsNetSuper;
            [BitfieldLength(1)]
            public uint Boost;
            [BitfieldLength(1)]
            public uint Test;
            [BitfieldLength(1)]
            public uint Modbus;
            [BitfieldLength(1)]
            public uint OffScan;
            [BitfieldLength(1)]
            public uint AuxBat;
            [BitfieldLength(1)]
            public uint DebugLevel;
            [BitfieldLength(3)]
            public uint LPMExitCode;
            [BitfieldLength(1)]
            public uint Mux;
            [BitfieldLength(1)]
            public uint Hz900;
            [BitfieldLength(4)]
            public uint NodeType;

            #endregion
        }

        public override FirmwareNodeType GetFirmwareNodeType()
        {
            FirmwareNodeType fnt;
            // NodeType is turned into a decimal string and parsed by Enum.TryParse, so it resolves
            // to the enum value with that number.
            if (FirmwareNodeType.TryParse(_config.NodeType.ToString(), out fnt))
                return fnt;
            return FirmwareNodeType.UNUSED;
        }

        public override string ToString()
        {
            // Prints the repacked word, so changes made through the property setters show up.
            return PrintAsBinary(Value);
        }
    }
}
