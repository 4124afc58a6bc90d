/*
 * Builds the getPartialPackets request for one sensor address, starting at page 1 with format 2
 * and optionally bounded by start and end dates. These constructors leave apiToken null and
 * pageSize 0 unless they are set on @params afterwards.
 */
using System;
using System.Globalization;
using GarveVio.Proxy.ApiClasses.Configuration;

namespace GarveVio.Proxy.ApiClasses.GetPartialData
{
	public class Params
	{
		public string apiToken { get; set; }
		public string address { get; set; }
		/// <summary>
		/// ISO 8601 Format: YYYY-MM-DDThh:mm:ssZ
		/// </summary>
		public string startDate { get; set; }
		/// <summary>
		/// ISO 8601 Format: YYYY-MM-DDThh:mm:ssZ
		/// </summary>
		public string endDate { get; set; }

		public int format { get; set; }
		public int page { get; set; }
		public int pageSize { get; set; }
	}

	public class GetPartialDataQuery : APIRequestBase
	{
		public Params @params { get; set; }
		public GetPartialDataQuery(string sensorId)
		{
			method = "getPartialPackets";
			@params = new Params { address = sensorId, page = 1, format = 2 };
		}
		public GetPartialDataQuery(string sensorId, DateTime start, DateTime stop)
			: this(sensorId)
		{
			// InvariantCulture keeps the separators fixed on any machine culture. The Z is copied
			// as a literal and the DateTime is not converted, so the value's own clock time is
			// written whatever its Kind.
			@params.startDate = start.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
			@params.endDate = stop.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
		}
	}
}
