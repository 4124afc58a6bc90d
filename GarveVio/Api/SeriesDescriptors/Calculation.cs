namespace GarveVio.Api.SeriesDescriptors
{
    /// <summary>
    /// These are the values of the yValueCalculation field in the http requests
    /// </summary>
    public enum Calculation
    {
        /// <summary>
        /// Numbers must match the yValueCalculation values in the http requests, so never renumber;
        /// append new kinds at the end.
        /// </summary>
        Battery = 0,
        SignalStrength = 1,
        NodeTemp = 2,
        AuxBat = 3,
        Reading = 4,
        MemsTherm = 5,
        Therm = 6,
        Angle = 7,
        Deflection = 8,
        ArrayNumber = 9,
        Boost = 10,
        AxisA = 11,
        AxisB = 12,
        AVWTherm = 13,
        // Kinds from another version that the sensor upgrade in 006 Conversions still names;
        // nothing in this version creates or converts them.
        Inclination = 14,
        InvertedTorque = 15,
        StrainSegment = 16
    }
}
