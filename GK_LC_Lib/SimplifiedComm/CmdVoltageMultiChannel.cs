using System.Collections.Generic;
using System.Globalization;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// gets one of the three voltages for this logger and stores it in Voltage
    /// </summary>
    public class CmdVoltageMultiChannel : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"Voltage\s*=\s*([\-+]?\d+\.?\d*)\s*V";

        /// <summary>
        /// Voltage read on command
        /// </summary>
        public double Voltage { get; private set; }

        /// <summary>
        /// Allows three seconds more than the default timeout for the voltage reading.
        /// </summary>
        public CmdVoltageMultiChannel(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS + 3000)
        {
        }

        public enum BatteryType
        {
            V3,
            V12,
            VCoin
        };

        /// <summary>
        /// reads the voltage
        /// </summary>
        public void SendAndReceive(BatteryType battery)
        {
            // Maps each voltage to its command. The coin cell uses "VL".
            var dict = new Dictionary<BatteryType, string>
            {
                {BatteryType.V3, "V3"},
                {BatteryType.V12, "V12"},
                {BatteryType.VCoin, "VL"}
            };

            // A BatteryType value outside these three throws KeyNotFoundException.
            var match = SendReceiveAndMatch(dict[battery], firstLinePattern);
            Voltage = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }
    }
}
