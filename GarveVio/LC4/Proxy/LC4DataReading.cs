/*
 * Builds one reading record from an array record: the host id is stored as given, and the array
 * number, reading time, battery voltages and host temperature are read from the array. Each raw
 * reading passes through Utility.DigitsToFrequency, and each thermistor value is added in index
 * order. The parameterless constructor sets nothing.
 */
using Agent.Core.SensorNetworks;
using System;
using System.Collections.Generic;

namespace GarveVio.LC4.Proxy
{
    public class LC4DataReading : LCDataReading
    {
        public LC4DataReading()
        {
        }

        public LC4DataReading(Guid hostId, ILCArrayData lcDataArray)
        {
            HostId = hostId;
            ArrayNumber = lcDataArray.ArrayNum;
            Time = lcDataArray.GetReadingDateTimeUtc();
            Battery = lcDataArray.GetBatteryVoltage();
            AuxBattery = lcDataArray.GetAuxBatteryVoltage();
            LCTemperatureC = lcDataArray.GetHostTemperatureC();

            Readings = new List<double?>();
            // Readings keep the array's index order, so position i in the list holds the converted
            // value of GetReading(i).
            for (int index = 0; index < lcDataArray.NumReadings(); index++)
            {
                Readings.Add(Utility.DigitsToFrequency(lcDataArray.GetReading(index)));
            }

            Thermistors = new List<float?>();
            for (int thermistor = 0; thermistor < lcDataArray.NumThermistors(); thermistor++)
            {
                Thermistors.Add(lcDataArray.GetThermistorC(thermistor));
            }
        }
    }
}
