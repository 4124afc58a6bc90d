namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// Kind of device a sensor host is. Hosts store the name as text and parse it back.
    /// Where the code names one device in several ways (old and new names, model numbers) the
    /// names are aliases with one value.
    /// </summary>
    /// <remarks>
    /// Members are declared in value order. For a value with several names, ToString() gives the
    /// name at the position where the runtime's binary search over the values lands; the names
    /// are placed so that this is the main name (MEMS, ThermString, GeoNet, LC4_VW4_TH4, LC2x1,
    /// TiltTwoAxes).
    /// Adding or moving members can change which alias ToString() gives.
    /// </remarks>
    public enum DeviceType
    {
        // GeoNet nodes and network
        Node = 0,
        MUX = 1,
        AVW = 2,
        MEMS = 3,
        mems = MEMS,
        // the names the mappings' flags read: MEMS strings, thermistor strings and the supervisor
        Vw4400 = MEMS,
        AtXlr = MEMS,
        Vw4500 = ThermString,
        ThermString = 4,
        AtVl100 = ThermString,
        Template = GeoNet,
        Unknown = GeoNet,
        GeoNet = 5,
        geonetnetsuper = GeoNet,
        // LC4 loggers (LC4 to LC13 are their model numbers, T3 another name of the single channel one)
        LC4_VW1_TH1 = 6,
        LC4 = LC4_VW1_TH1,
        T3 = LC4_VW1_TH1,
        LC4_VW4_TH4 = 7,
        LC5 = LC4_VW4_TH4,
        LC4_VW8 = 8,
        LC6 = LC4_VW8,
        LC4_TH8 = 9,
        LC7 = LC4_TH8,
        LC4_VW16_TH16 = 10,
        LC8 = LC4_VW16_TH16,
        LC9 = LC4_VW32,
        LC4_VW32 = 11,
        LC10 = LC4_TH32,
        LC4_TH32 = 12,
        LC11 = LC4_VW8_TH8,
        LC4_VW8_TH8 = 13,
        LC12 = LC4_VW16,
        LC4_VW16 = 14,
        LC4_TH16 = 15,
        LC13 = LC4_TH16,
        // LC2 loggers (LC14 to LC16 are their model numbers; LC2 is the single channel one in Logview files)
        LC2x1 = 16,
        LC2Module_1Chan = LC2x1,
        LoggingTag = LC2x1,
        LC14 = LC2x1,
        LC2 = LC2x1,
        LC2Module_4Chan = LC2x4,
        LC2x4 = 17,
        LC2Mux4CH = LC2x4,
        LC15 = LC2x4,
        LC2x16 = 18,
        LC2Module_16Chan = LC2x16,
        LC2Mux16CH = LC2x16,
        LC16 = LC2x16,
        TiltTwoAxes = 19,
        Tilt2Dof = TiltTwoAxes,
        // other devices
        LC17 = 20,
        LC18 = 21,
        LC19 = 22,
        LC20 = 23,
        LC21 = 24,
        LC29 = 25,
        LC30 = 26,
        LC3A = 27,
        LC3B = 28,
        LC3C = 29,
        LC3AVW = 30,
        LC6_Mems = 31,
        LC2ATX = 32,
        LC2_1 = 33,
        LC2_4 = 34,
        LC2_3_20 = 35,
        GK_LC2_K2_SMALL = 36,
        AVW200 = 37,
        AVW210 = 38,
        R8 = 39,
        Ninja = 40,
        TideGauge = 41
    }
}
