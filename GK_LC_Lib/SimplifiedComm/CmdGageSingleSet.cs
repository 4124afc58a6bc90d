using System;
using System.Linq;
using System.Globalization;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Set a gage attached to this channel. The ECHO mode in this case is off. The returned value is the
    /// same regardless of Linear or Poly
    /// </summary>
    public class CmdGageSingleSet : CmdGageBase
    {
        private const string firstLinePattern = @"GT:";

        /// <summary>
        /// Allows two seconds more than the default timeout.
        /// </summary>
        public CmdGageSingleSet(ILC2Transport transport): base(transport, firstLinePattern, DefaultTimeoutMS + 2000)
        {
        }
        
        /// <summary>
        /// Sets the gage and stores the returned settings
        /// </summary>
        public void SendAndReceive(int gageType, double ZeroA, double FactorB, double OffsetC)
        {
            // There is no linear/poly letter here, unlike the multiple set, e.g.
            // "G4/0.000000/1.000000/0.000000".
            var command = string.Format(CultureInfo.InvariantCulture, "G{0}/{1:F6}/{2:F6}/{3:F6}", gageType, ZeroA, FactorB, OffsetC);
            var line = SendReceiveMatchGetLine(command,firstLinePattern);
            // The unit reports which form it applied, so that decides the parse, not the caller.
            if (line.Contains("ZR"))
                ParseLinear(line);
            else
                ParsePoly(line);
        }
    }
}
