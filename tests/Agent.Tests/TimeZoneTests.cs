using System;
using System.Linq;
using Agent.Core.Misc;
using Xunit;

namespace Agent.Tests
{
    public class TimeZoneTests
    {
        [Fact]
        public void PortalZonesFollowTheirWindowsZoneThroughTheYear()
        {
            var zones = PortalTimeZoneUtil.OutputTimezones();
            Assert.NotEmpty(zones);
            var offsets = zones.Select(z => z.GetUtcOffset(DateTime.Now)).ToList();
            Assert.Equal(offsets.OrderBy(o => o), offsets);

            // "Pacific Time" keeps daylight saving time in summer and standard time in winter, both ways.
            Assert.Equal(new DateTime(2026, 7, 1, 5, 0, 0), PortalTimeZoneUtil.UtctoTZ(new DateTime(2026, 7, 1, 12, 0, 0, DateTimeKind.Utc), "Pacific Time"));
            Assert.Equal(new DateTime(2026, 1, 1, 4, 0, 0), PortalTimeZoneUtil.UtctoTZ(new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc), "Pacific Time"));
            Assert.Equal(new DateTime(2026, 7, 1, 12, 0, 0), PortalTimeZoneUtil.TZtoUtc(new DateTime(2026, 7, 1, 5, 0, 0), "Pacific Time"));
            Assert.Equal(new DateTime(2026, 1, 1, 12, 0, 0), PortalTimeZoneUtil.TZtoUtc(new DateTime(2026, 1, 1, 4, 0, 0), "Pacific Time"));
            // A southern zone has its daylight saving time across the new year.
            Assert.Equal(new DateTime(2026, 1, 1, 23, 0, 0), PortalTimeZoneUtil.UtctoTZ(new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc), "Canberra, Melbourne, Sydney"));
            // Lisbon keeps UTC in winter; Eastern Time kept daylight saving time in 2000, when Indiana had none.
            Assert.Equal(new DateTime(2026, 1, 1, 12, 0, 0), PortalTimeZoneUtil.UtctoTZ(new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc), "Lisbon"));
            Assert.Equal(new DateTime(2000, 7, 1, 8, 0, 0), PortalTimeZoneUtil.UtctoTZ(new DateTime(2000, 7, 1, 12, 0, 0, DateTimeKind.Utc), "Eastern Time"));
            // The machine's zone id may be an IANA id (Mono), which resolves through its Windows id.
            Assert.Equal("Pacific Time", PortalTimeZoneUtil.ReturnPortalTimezone("America/Los_Angeles"));
        }
    }
}
