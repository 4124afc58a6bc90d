namespace Modbus.Registers
{
    /// <summary>
    /// Each member's explicit number fixes its integer value, whatever the declaration order.
    /// </summary>
    public enum RegisterType
    {
        /// <summary>
        /// Zero is the value default(RegisterType) and unassigned fields of this type hold.
        /// </summary>
        Undefined = 0,
        Version1 = 1,
        SensorBitfield = 2,
        SensorBool = 3,
        SensorString = 4,
        SensorUInt16 = 5,
        SensorInt16 = 6,
        SensorUInt32 = 7,
        SensorInt32 = 8,
        SensorFloat = 9,
        SensorDouble = 10,
        Bitfield = 11,
        Bool = 12,
        String = 13,
        ModelNumber = 14,
        Enum = 15,
        UInt16 = 16,
        Int16 = 17,
        UInt32 = 18,
        Int32 = 19,
        Float = 20,
        Double = 21,
        TiltConfig = 22,

        AdamHexReg = 23,

        /// <summary>
        /// Without an explicit value this becomes 24, one past AdamHexReg.
        /// </summary>
        SensorInt100
    }
}
