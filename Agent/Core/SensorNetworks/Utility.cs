using System;

namespace Agent.Core.SensorNetworks
{
    public static class Utility
    {
        /// <summary>
        /// Vibrating-wire frequency (Hz) of a reading in digits, the inverse of digits = Hz² / 1000;
        /// e.g. 2500 digits give about 1581 Hz. Null or negative digits give null.
        /// </summary>
        public static double? DigitsToFrequency(double? digits)
        {
            if (digits == null || digits < 0)
                return null;
            return Math.Sqrt(digits.Value * 1000);
        }
    }
}
