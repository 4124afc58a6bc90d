using System;

namespace Agent.Core.SensorNetworks
{
    /// <summary>
    /// A connection to an LC logger.
    /// </summary>
    public interface ILCProxy : IDisposable
    {
        uint[] GetFirmwareVersion();
        bool GetLogging();
        void SetLogging(bool logging);
        void ResetLC();
        DateTime GetCurrentTime();
        void SetCurrentTime(DateTime time);
        void WriteWrap(bool value);
        void ResetMemPointers();

        /// <summary>
        /// Arrays stored from startArray on that have not been read.
        /// </summary>
        uint GetUnreadArraysCount(uint startArray);
        ILCArrayData TakeXReading();
        string LogDebugInfo();
    }

    /// <summary>
    /// One array (a time's readings) as an LC logger stores it.
    /// </summary>
    public interface ILCArrayData
    {
        ushort ArrayNum { get; }
        uint SerialNumber { get; }
        DateTime GetReadingDateTimeUtc();
        float? GetBatteryVoltage();
        float? GetAuxBatteryVoltage();
        float? GetHostTemperatureC();
        int NumReadings();
        int NumThermistors();
        float? GetReading(int i);
        float? GetThermistorC(int i);
        LCDataReading GetLCDataReading(Guid hostId);
    }
}
