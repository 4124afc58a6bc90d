using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Shared base for the gage commands. It parses linear or poly "GT:" lines into the properties
    /// below. Only the properties of the parsed kind are overwritten, so values from the other kind
    /// can remain from an earlier parse.
    /// </summary>
    public class CmdGageBase : CommandBase
    {
        /// <summary>
        /// gage type, 0 = ignore, 1 = LC-24/SCP-4 Ratiometric, 2 = LC-04/20/24 Resistive, 3 = 21X Style Differential,
        /// 4 = Vibrating Wire, pressure, temp 5 = Vibrating Wire, strain, R Gage 6 = Vibrating Wire, strain, L Gage,
        /// 9 = Model 4351 Tiltmeter, 10 = 420, 20 mA, 16 Bit A/D, 11 = LC-4AV, 12 = Thermistor, 
        /// Campbell, 14 = ECRN-100, 15 = LIHN PTH
        /// </summary>
        public int GageType { get; protected set; }

        /// <summary>
        /// Linear or Poly parameter for Linear conversion
        /// </summary>
        public double? Zero { get; protected set; }

        /// <summary>
        /// Linear or Poly parameter for Linear conversion
        /// </summary>
        public double? Factor { get; protected set; }

        /// <summary>
        /// Linear or Poly parameter for Linear conversion
        /// </summary>
        public double? Offset { get; protected set; }

        /// <summary>
        /// Linear or Poly parameter for Poly conversion
        /// </summary>
        public double? PolyA { get; protected set; }

        /// <summary>
        /// Linear or Poly parameter for Poly conversion
        /// </summary>
        public double? PolyB { get; protected set; }

        /// <summary>
        /// Linear or Poly parameter for Poly conversion
        /// </summary>
        public double? PolyC { get; protected set; }



        public CmdGageBase(ILC2Transport transport, string firstLinePattern, int timeoutMs) : base (transport, firstLinePattern, timeoutMs)
        {
        }


        /// <summary>
        /// Extracts the linear conversion values. Throws an exception if the line is not understood.
        /// </summary>
        protected void ParseLinear(string line)
        {
            // Matches e.g. "GT: 1 ZR: 0.5 GF: -2 GO: +3". The numbers allow an optional sign and
            // decimal part, but no exponent.
            var match = Regex.Match(line, @"GT:\s*(\d+)\s+ZR:\s*([\-+]?\d+\.?\d*)\s+GF:\s*([\-+]?\d+\.?\d*)\s+GO:\s*([\-+]?\d+\.?\d*)");
            if (!match.Success)
                throw new ApplicationException($"Set Gage:linear regex match fail on '{line}'");

            // The regex has already checked these groups are numeric. The values are parsed with
            // the invariant culture, so a value such as "0.5" reads the same on every machine.
            GageType = int.Parse(match.Groups[1].Value);
            Zero = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            Factor = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            Offset = double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Extracts the poly conversion values. Throws an exception if the line is not understood.
        /// </summary>
        protected void ParsePoly(string line)
        {
            // Same shape as the linear line, with PA/PB/PC in place of ZR/GF/GO.
            var match = Regex.Match(line, @"GT:\s*(\d+)\s+PA:\s*([\-+]?\d+\.?\d*)\s+PB:\s*([\-+]?\d+\.?\d*)\s+PC:\s*([\-+]?\d+\.?\d*)");
            if (!match.Success)
                throw new ApplicationException($"Set Gage: poly regex match fail on '{line}'");

            // GageType is shared by both forms, so whichever line is parsed last sets it.
            GageType = int.Parse(match.Groups[1].Value);
            PolyA = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            PolyB = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            PolyC = double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
        }
    }
}
