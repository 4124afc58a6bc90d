/*
 * Unit tests of core helpers: settings default lookup, HH:MM parsing and conversion, date range
 * magnitude, portal time zone names, and alert fault checks. Each test calls static helpers or
 * fresh alert objects directly, with no running agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Core.Alerts;
using Agent.Core.Misc;
using Agent.Core.Settings;
using Xunit;

namespace Agent.Tests
{
    public class CoreTests
    {
        [Fact]
        public void SettingsDefaultsAreFoundByOwnerAndName()
        {
            // A default is found by its owner string together with the setting name.
            Assert.Equal("Warning", SettingsDefaults.GetSerializedSettings("Agent.Core.Logging.MessageLevelLogFilter", "MaximumMessageLevel").DefaultValue);
            // Every network service's owner name resolves to the shared network service defaults.
            Assert.Equal(SettingsDefaults.GetSerializedSettings("GeoNetSensorNetworkService", "MaxReadingBatchSize"),
                         SettingsDefaults.GetSerializedSettings("GeoNetSensorNetworkService_1234", "MaxReadingBatchSize"));
            // Owner matching is case-sensitive, so the lowercase owner finds nothing.
            Assert.Null(SettingsDefaults.GetSerializedSettings("agent.core.logging.messagelevellogfilter", "MaximumMessageLevel"));
            // The standard default is typed as a string.
            Assert.Equal(SettingsDataType.String.ToString(), SettingsDefaults.GetStandardDefault().DataType);
        }

        [Fact]
        public void HHMMParsesAndConvertsBothWays()
        {
            Assert.Equal(new ushort[] { 8, 30 }, HHMM.HHMMtoArray("08:30"));
            // An empty string reads as midnight, while text without a colon throws.
            Assert.Equal(new ushort[] { 0, 0 }, HHMM.HHMMtoArray(""));
            Assert.Throws<ApplicationException>(() => HHMM.HHMMtoArray("0830"));
            // Converting to UTC and back returns the original text.
            Assert.Equal("08:30", HHMM.utcToLocal(HHMM.localToUtc("08:30")));
        }

        [Fact]
        public void DateRangeMagnitudeFollowsDayThresholds()
        {
            var start = new DateTime(2026, 1, 1);
            // Builds a range of the given number of days from a fixed start.
            Func<double, DateTimeRangeMagnitude> magnitude = days => new Range<DateTime> { Min = start, Max = start.AddDays(days) }.Magnitude();
            // 13.9 days is still Days, and 14 days becomes Weeks.
            Assert.Equal(DateTimeRangeMagnitude.Days, magnitude(13.9));
            Assert.Equal(DateTimeRangeMagnitude.Weeks, magnitude(14));
            Assert.Equal(DateTimeRangeMagnitude.Months, magnitude(60));
            Assert.Equal(DateTimeRangeMagnitude.Quarters, magnitude(230));
        }

        [Fact]
        public void PortalTimezoneNamesFoldWindowsZones()
        {
            // Windows display names and zone ids are folded onto portal names, and an unknown name
            // comes back as given.
            Assert.Equal("Hawaii", PortalTimeZoneUtil.ReturnPortalTimezone("(UTC-10:00) Aleutian Islands"));
            Assert.Equal("Jerusalem", PortalTimeZoneUtil.ReturnPortalTimezone("Israel Standard Time"));
            Assert.Equal("Somewhere", PortalTimeZoneUtil.ReturnPortalTimezone("Somewhere"));
        }

        private static List<DataPoint> Points(params double?[] values)
        {
            // The points are one minute apart, and the last one falls a minute before now.
            var start = DateTime.UtcNow.AddMinutes(-values.Length);
            return values.Select((v, i) => new DataPoint { TimeStamp = start.AddMinutes(i), Data = v }).ToList();
        }

        [Fact]
        public void AlertChecksReportOffendingReadings()
        {
            var max = new SensorHostAlertInfo().InstantiateByType(AlertType.MaxThreshold);
            max.Value = 10;
            var faults = max.CheckFaults(Units.Millimeter, Points(5, 11, null, 12));
            // The readings 11 and 12 exceed 10, and the null point is skipped.
            Assert.Equal(2, faults.Count);
            Assert.Contains("10 mm", faults[0].Message);

            // A minimum of 0 flags only the -1 reading.
            var min = new SensorHostAlertInfo().InstantiateByType(AlertType.MinThreshold);
            min.Value = 0;
            Assert.Single(min.CheckFaults(Units.Millimeter, Points(1, -1, 2)));

            // Slopes are per minute between consecutive readings with data.
            var slope = new SensorHostAlertInfo().InstantiateByType(AlertType.MaxSlope);
            slope.Value = 2;
            // The timestamps are at minutes 0, 1 and 3, with the null at 2 skipped. 0 to 1 is 1
            // per minute, and 1 to 10 over two minutes is 4.5 per minute, so there is one fault.
            Assert.Single(slope.CheckFaults(Units.Millimeter, Points(0, 1, null, 10)));

            var old = new SensorHostAlertInfo().InstantiateByType(AlertType.OldData);
            old.Value = 60;
            // Both points are at most two minutes old, so no fault is raised.
            Assert.Empty(old.CheckFaults(Units.Millimeter, Points(1, 2)));
            var stale = Points(1);
            stale[0].TimeStamp = DateTime.UtcNow.AddHours(-2);
            // A single point two hours old is flagged.
            Assert.Single(old.CheckFaults(Units.Millimeter, stale));

            max.Value = null;
            // With no threshold value, the check reports nothing.
            Assert.Empty(max.CheckFaults(Units.Millimeter, Points(100)));
        }
    }
}
