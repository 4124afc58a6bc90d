/*
 * Holds an optional date range both as DateTime values and as JavaScript tick counts stored as
 * doubles.
 */
using System;
using Agent.Common.TypeExtensions;

namespace Agent.GeoNet.HttpApi.DTO
{
    public class RangeDto
    {
	    public RangeDto()
	    {
	    }

	    public RangeDto(DateTime? start, DateTime? end)
	    {
		    StartDate = start;
		    EndDate = end;

		    // Each bound goes through GetJavascriptTicks and is widened to double; a null bound
		    // stays null in both forms. The setters are public, so a later change to StartDate or
		    // EndDate does not update _start or _end.
		    long? startTicks = (start == null) ? (long?) null : start.Value.GetJavascriptTicks();
		    _start = (startTicks == null) ? (double?) null : (double) startTicks;

			long? endTicks = (end == null) ? (long?)null : end.Value.GetJavascriptTicks();
			_end = (endTicks == null) ? (double?)null : (double)endTicks;
	    }

        public double? _start { get; set; }
        public double? _end { get; set; }
		public DateTime? StartDate { get; set; }
	    public DateTime? EndDate { get; set; }
    }
}
