namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// Kind of a sensor host, stored as its name. The code names one kind several ways; those
    /// names share a value, so each kind is always stored and compared under one name.
    /// </summary>
    public enum HostType
    {
        /// <summary>A GeoNet node (network supervisor, gateway or sensor node).</summary>
        GEONETPROXY = 1,
        GeoNet = GEONETPROXY,
        Geonet = GEONETPROXY,
        Node = GEONETPROXY,
        Gateway = GEONETPROXY,
        Host = GEONETPROXY,
        General = GEONETPROXY,
        /// <summary>A two-channel LC2 data logger.</summary>
        LC2 = 2,
        LCMini = LC2,
        GKLC4 = LC2,
        Logger2Ch = LC2,
        DataLogger = LC2,
        LiquidCap = LC2,
        /// <summary>A four-channel LC4 data logger.</summary>
        LC4 = 3,
        Lc4 = LC4,
        LogCan4 = LC4,
        Logger4Ch = LC4,
        NetworkSupervisor = 4,
        CG2Series = LC2
    }
}
