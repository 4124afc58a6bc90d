using System;
using System.Linq;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// For single channel gages, it returns the command entirely in one line.
    /// </summary>
    public class CmdGageSingleGet : CmdGageBase
    {
        /// <summary>
        /// Single get and set both reply on one line that contains "GT:".
        /// </summary>
        private const string firstLinePattern = @"GT:";

        public bool IsLinear { get; private set; }

        /// <summary>
        /// Zero when linear, otherwise PolyA
        /// </summary>
        public double FirstValue()
        {
            // Only valid after SendAndReceive. The Value of the unparsed kind throws if it was
            // never set.
            return IsLinear ? Zero.Value : PolyA.Value;
        }

        /// <summary>
        /// Factor when linear, otherwise PolyB
        /// </summary>
        public double SecondValue()
        {
            return IsLinear ? Factor.Value : PolyB.Value;
        }

        /// <summary>
        /// Offset when linear, otherwise PolyC
        /// </summary>
        public double ThirdValue()
        {
            return IsLinear ? Offset.Value : PolyC.Value;
        }

        public CmdGageSingleGet(ILC2Transport transport) : base (transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        /// <summary>
        /// calls "G" to get the gage. Returns the first line that matches the pattern.
        /// </summary>
        public string SendAndReceive()
        {
            var line = SendReceiveMatchGetLine("G", firstLinePattern);
            // "ZR" shows up only on linear replies. Anything else goes to the poly parser, which
            // throws if the line doesn't fit.
            if (line.Contains("ZR"))
            {
                IsLinear = true;
                // Zero, Factor, Offset
                ParseLinear(line);
            }
            else
            {
                IsLinear = false;
                // A, B, C
                ParsePoly(line);
            }
            return line;
        }
    }
}
