/*
 * Unit tests of the LC4 data converter, the single-formula converters, the thermistor converters
 * and the equation text builder. Helpers build a host with a fresh id, a default sensor for a
 * named channel location, and a reading with one gage value and one thermistor value. Each test
 * sets calibration fields on a sensor and checks the converted values against results worked out
 * by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Core.Misc;
using Agent.Core.SensorNetworks;
using Agent.GeoNet.LC4;
using GarveVio.Api;
using GarveVio.Api.Converters;
using GarveVio.Api.MultiChannelReadings;
using GarveVio.Api.SeriesDescriptors;
using Xunit;

namespace Agent.Tests
{
    public class ApiTests
    {
        // The program stores DeviceType.ToString(); LC4 gives its main name LC4_VW1_TH1.
        private static LCSensorHostInfo Host(string deviceType = nameof(DeviceType.LC4_VW1_TH1)) =>
            new LCSensorHostInfo { HostId = Guid.NewGuid(), HostType = nameof(HostType.Logger4Ch), DeviceType = deviceType, SerialNumber = "1234" };

        /// <summary>
        /// The location name is mapped to a data location through the host's device type, and that
        /// data location picks the default sensor info.
        /// </summary>
        private static GeoNetSensorInfo Sensor(LCSensorHostInfo host, string location) =>
            GeoNetSensorInfo.GetDefaultSensorInfo(host, ChannelMaps.GetDataLocation(host.DeviceType, location));

        /// <summary>
        /// Either the frequency or the temperature may be null, and each list holds exactly one
        /// channel.
        /// </summary>
        private static LCDataReading Reading(LCSensorHostInfo host, DateTime time, uint array, double? hz, float? degC) =>
            new LCDataReading { HostId = host.HostId, Time = time, ArrayNumber = array,
                Readings = new List<double?> { hz }, Thermistors = new List<float?> { degC } };

        [Fact]
        public void ConverterTurnsLCReadingsIntoCorrectedScaledSeries()
        {
            var host = Host();
            var reading = Sensor(host, "Reading");
            reading.LinearGageFactor = 0.5;
            reading.ZeroReading = 4000;
            reading.ThermalZeroEnabled = true;
            reading.ThermalFactor = 2;
            reading.ZeroTemperature = 20;
            reading.Multiplier = 2;
            reading.Offset = 1;
            var therm = Sensor(host, "Thermistor");
            therm.OutputUnits = Units.F;

            var t0 = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc);
            // The third reading falls after every assignment's window, so each series keeps only
            // the first two points.
            var readings = new ISensorHostReading[]
            {
                Reading(host, t0, 7, 2100, 25),
                Reading(host, t0.AddHours(1), 8, 2000, 30),
                Reading(host, t0.AddDays(2), 9, 2000, 30)   // after both assignments end
            };
            // The gage assignment gets id 10 and the thermistor assignment id 11. Both run from t0
            // to one day later.
            var assignments = new[] { reading, therm }.Select((s, i) => new GeoNetSeriesAssignmentInfo
                { Id = 10 + i, SensorId = s.SensorInfoId, NodeId = host.HostId, StartDate = t0, EndDate = t0.AddDays(1) }).ToArray();

            var series = GeoNetApi.GetConverter(host, null).ConvertDataArrays(readings, assignments, new IGeoNetSensorInfo[] { reading, therm }, true);

            // The array number series comes first, then the gage series, then the thermistor
            // series.
            Assert.Equal(new List<Calculation> { Calculation.ArrayNumber, Calculation.Reading, Calculation.Therm }, series.Select(s => s.Descriptor.Id).ToList());
            // The array number series carries the array numbers 7 and 8 as its data.
            Assert.Equal(new double?[] { 7, 8 }, series[0].History.Select(p => p.Data));
            Assert.Same(reading.SeriesDescript, series[1].Descriptor);
            // A series takes its id from the assignment, not from the sensor.
            Assert.Equal(10, series[1].Id);
            // 2100 Hz = 4410 digits; 0.5 * (4410 - 4000) = 205; + 2 * (25 - 20) = 215; * 2 + 1 = 431.
            // 2000 Hz = 4000 digits; 0 + 2 * (30 - 20) = 20; * 2 + 1 = 41.
            Assert.Equal(new[] { 431.0, 41.0 }, series[1].History.Select(p => Math.Round(p.Data.Value, 6)));
            // The thermistor outputs Fahrenheit: 25 * 9 / 5 + 32 = 77 and 30 * 9 / 5 + 32 = 86.
            Assert.Equal(new[] { 77.0, 86.0 }, series[2].History.Select(p => Math.Round(p.Data.Value, 6)));
        }

        [Fact]
        public void ConverterRejectsSeriesItCannotBuild()
        {
            var host = Host();
            var sensor = Sensor(host, "Reading");
            sensor.LinearEnabled = false;
            var assignment = new GeoNetSeriesAssignmentInfo { SensorId = sensor.SensorInfoId, StartDate = DateTime.MinValue };
            var readings = new ISensorHostReading[] { Reading(host, DateTime.UtcNow, 1, 2000, 20) };
            var converter = new GeoNetConverter(host, null);

            // With linear conversion switched off, building this sensor's series throws an
            // ApplicationException. Switching its descriptor to Boost throws as well.
            Assert.Throws<ApplicationException>(() => converter.ConvertDataArrays(readings, new[] { assignment }, new[] { sensor }, false));
            sensor.SeriesDescript.Id = Calculation.Boost;
            Assert.Throws<ApplicationException>(() => converter.ConvertDataArrays(readings, new[] { assignment }, new[] { sensor }, false));
            // A sensor missing from the list gives no series.
            Assert.Empty(converter.ConvertDataArrays(readings, new[] { assignment }, new IGeoNetSensorInfo[0], false));
        }

        [Fact]
        public void LinearPolynomialAndFrequencyFormulas()
        {
            var host = Host();
            var sensor = Sensor(host, "Reading");
            sensor.LinearGageFactor = 0.5;
            sensor.ZeroReading = 4000;
            sensor.PolynomialA = 0.001;
            sensor.PolynomialB = 2;
            sensor.PolynomialC = -3;

            Assert.Equal(205, new LinearConverter(host, sensor).Convert(2100).Value, 6);
            // A reading of 400 Hz gives no linear value.
            Assert.Null(new LinearConverter(host, sensor).Convert(400));
            // 2000 Hz is 4000 digits, so 0.001 * 4000² + 2 * 4000 - 3 = 16000 + 8000 - 3 = 23997.
            Assert.Equal(23997, new PolynomialConverter(host, sensor).Convert(2000).Value, 6);
            // Digits are Hz² / 1000, so 2000² / 1000 = 4000.
            Assert.Equal(4000, DigitsConverter.FrequencyToDigits(2000).Value, 6);
            // FrequencyConverter drops 6001 Hz and passes 450 Hz through unchanged.
            Assert.Null(new FrequencyConverter(host, sensor).Convert(6001));
            Assert.Equal(450, new FrequencyConverter(host, sensor).Convert(450).Value, 6);

            // LC3 loggers flip the sign unless R1-R0 is chosen; raw bits skip the digits step.
            sensor.LC_R1_R0 = false;
            // This gives the same 205 as before, with the sign flipped because the host's device
            // type is LC3A.
            Assert.Equal(-205, new LinearConverter(Host("LC3A"), sensor).Convert(2100).Value, 6);
            sensor.OutputUnits = Units.Bits;
            // In bits the raw value is used directly, so 0.5 * (4100 - 4000) = 50.
            Assert.Equal(50, new LinearConverter(host, sensor).Convert(4100).Value, 6);
        }

        [Fact]
        public void ThermistorTemperatureFormulas()
        {
            // The converters read the firmware version from this AVW200 host, while the sensor
            // itself comes from an LC4 host.
            var host = Host("AVW200");
            var sensor = Sensor(Host(), "Thermistor");

            // A 3 kOhm thermistor reads 3000 Ohm at 25 C: 511.5 of 1023 counts on old firmware, ohms on new.
            Assert.Equal(25, new AVWTemperatureConverter(host, sensor).Convert(511.5).Value, 1);
            // A count of zero gives no temperature.
            Assert.Null(new AVWTemperatureConverter(host, sensor).Convert(0));
            host.Version = 1001;
            // From version 1001 on, the input is read as ohms, so 3000 reads as 25 C.
            Assert.Equal(25, new AVWTemperatureConverter(host, sensor).Convert(3000).Value, 1);
            // The 10 kOhm curve at half scale (10 kOhm) and the 16-bit hundredths form.
            host.Version = 0;
            // 32767.5 is half of 65535.
            Assert.Equal(25, new DigitalTemperatureConverter(host, sensor).Convert(32767.5).Value, 1);
            host.Version = 790;
            // 65436 read as a signed 16-bit value is -100, and -100 hundredths of a degree is -1
            // C.
            Assert.Equal(-1, new DigitalTemperatureConverter(host, sensor).Convert(65436).Value, 6);
            sensor.OutputUnits = Units.K;
            // -1 C is 272.15 K.
            Assert.Equal(272.15, new DigitalTemperatureConverter(host, sensor).Convert(65436).Value, 6);

            sensor.ThermalFactor = 2;
            sensor.ZeroTemperature = 20;
            // 100 + 2 * (30 - 20) = 120.
            Assert.Equal(120, new ThermCorrectionConverter(host, sensor).Convert(100, 30).Value, 6);
        }

        // Runs of spaces are folded: the builder puts two before the multiplier.
        private static string Equation(IGeoNetSensorInfo sensor) =>
            System.Text.RegularExpressions.Regex.Replace(EquationDisplayBuilder.BuildEquationString(sensor), " +", " ");

        [Fact]
        public void EquationDisplayShowsCalibration()
        {
            var host = Host();
            var sensor = Sensor(host, "Reading");
            sensor.LinearGageFactor = 2;
            sensor.ZeroReading = 100;
            // In the linear form, the gage factor multiplies the reading minus the zero, followed
            // by the multiplier 1 and the offset 0.
            Assert.Equal("Output = [2 * (R₁ - 100)] * 1 + 0", Equation(sensor));

            sensor.LinearEnabled = false;
            sensor.PolynomialA = 3;
            sensor.PolynomialB = -2;
            sensor.PolynomialC = 5;
            sensor.ThermalZeroEnabled = true;
            sensor.ThermalFactor = 4;
            sensor.ZeroTemperature = 20;
            sensor.Offset = -5;
            // With linear conversion off, the polynomial terms are shown. The thermal term goes
            // inside the brackets, and a negative offset is written as a subtraction.
            Assert.Equal("Output = [3 * R₁² - 2 * R₁ + 5 + 4 * (T₁ - 20)] * 1 - 5", Equation(sensor));

            sensor.Category = UnitCategory.Default;
            sensor.InputUnits = Units.Hertz;
            // With Hertz input and the default category, the reading is shown as √(R₁ * 1000).
            Assert.StartsWith("Output = [√(R₁ * 1000)", Equation(sensor));
            // A battery location gives an empty equation.
            Assert.Equal(string.Empty, Equation(Sensor(host, "Battery")));
        }
    }
}
