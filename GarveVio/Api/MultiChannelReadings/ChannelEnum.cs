namespace GarveVio.Api.MultiChannelReadings
{
    /// <summary>
    /// This entire multi-channel mapping should be reconsidered from how to store configuration data to the layout to reconsidering the source information needed
    /// as that came direct from the API.
    /// 
    /// Keeping it for now, since the GUI requests this type for display (no agent here is certain of the correct display format for a given reading).
    /// The agent still owns abstractly correlating the reading to the right place, so it maintains the most closely-related things in related namespaces.
    /// </summary>
    public enum ChannelEnum
    {
        // Predefined for all modems
        Battery = 0,
        /// <summary>
        /// Values are explicit so stored or transmitted numbers keep their meaning; add new
        /// channels at the end rather than renumbering.
        /// </summary>
        SignalStrength = 1,
        NodeTemp = 2,

        // Predefined for standard sensor readings
        Frequency = 3,
        /// <summary>
        /// Frequency and SensorTemp are the standard sensor readings, separate from the modem
        /// channels above.
        /// </summary>
        SensorTemp = 4,

        // Uncommon Modem
        AuxBattery = 5,

        /// <summary>
        /// Digits has no group label, unlike the channels around it.
        /// </summary>
        Digits = 6,

        // VW special modem
        Polynomial = 7,
        /// <summary>
        /// Polynomial, Linear and Boost belong to the VW special modem only.
        /// </summary>
        Linear = 8,
        Boost = 9,

        // Tilt sensor
        Angle = 10
    }
}
