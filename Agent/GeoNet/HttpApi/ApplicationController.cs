/*
 * Serves lookup data to the GeoNet client: raw-data location mappings in a fixed device-type
 * order, unit definitions, and the portal's time zones with their current UTC offsets. No state is
 * held, and each request builds its result anew.
 */
using Agent.GeoNet.HttpApi.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.Core.SensorNetworks;
using System.Web.Http;
using Agent.Core.Misc;
using Agent.Core.Exceptions;

namespace Agent.GeoNet.HttpApi
{
    [RoutePrefix("api/geonet")]
    public class ApplicationController : ApiController
    {
        public ApplicationController()
        {
        }

        [Route("mappings/")]
        public RawDataLocationMappingsDto[] GetMappings()
        {
            return typeOrder.Select(i => new RawDataLocationMappingsDto((DeviceType)i)).ToArray();
        }

        [Route("units/")]
        public UnitDefinitionsDto GetUnits()
        {
            return new UnitDefinitionsDto();
        }

        [Route("timezones/")]
        public List<TimeZoneDto> GetTimezones()
        {
            var retval = new List<TimeZoneDto>();
            foreach (TimeZoneInfo tz in PortalTimeZoneUtil.OutputTimezones())
            {
                retval.Add(new TimeZoneDto()
                {
                    Id = tz.Id,
                    UtcOffset = UtcOffset(tz),
                    SupportsDaylightSavingsTime = tz.SupportsDaylightSavingTime
                })
                ;
            }

            return retval;
        }

        /// <summary>
        /// The offset is taken at the current moment, so it reflects any daylight saving in force
        /// now. Example: -3:30 gives Hours -3 and Minutes -30. The sign stays empty because D2
        /// already prints -03, and Math.Abs turns -30 into 30, which yields -03:30. An offset of
        /// +5:45 gives +05:45.
        /// </summary>
        private string UtcOffset(TimeZoneInfo tz)
        {
            TimeSpan offset = tz.GetUtcOffset(DateTime.Now);
            string sign = (offset.TotalSeconds >= 0) ? "+" : "";
            return string.Format("{0}{1:D2}:{2:D2}", sign, offset.Hours, Math.Abs(offset.Minutes));
        }

        public class TimeZoneDto
        {
            public string Id { get; set; }
            public string UtcOffset { get; set; }
            public bool SupportsDaylightSavingsTime { get; set; }
        }

        /// <summary>
        /// GetMappings casts each value to DeviceType, and the array order sets the order of the
        /// returned mappings.
        /// </summary>
        private static int[] typeOrder = new int[] { 5, 2, 3, 4, 0, 1, 16, 17, 18, 19 };
    }
}
