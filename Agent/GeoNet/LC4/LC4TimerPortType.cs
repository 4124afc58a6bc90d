namespace Agent.GeoNet.LC4 {

    /// <summary>
    /// Typ eines LC4 Port für den Timer
    /// Bluetooth oder über den Steuerport
    /// </summary>
    public enum LC4TimerPortType {
        /// <summary>
        /// Reaches the LC4 timer over Bluetooth.
        /// </summary>
        Bluetooth,
        /// <summary>
        /// Reaches the LC4 timer through its control port.
        /// </summary>
        ControlPort
    }
}
