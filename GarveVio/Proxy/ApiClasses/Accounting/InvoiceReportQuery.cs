/*
 * Builds the invoiceReport JSON-RPC request, whose params carry a date range, a password, optional
 * price bounds in cents and a verbose flag. The date-range constructor formats both dates as text
 * and fills the password with a fixed value. The other overload sends caller-built params as
 * given.
 */
using System;
using Newtonsoft.Json;

namespace GarveVio.Proxy.ApiClasses.Accounting
{
	public class Params
	{
		public string password { get; set; }
		public string startDate { get; set; }
		public string endDate { get; set; }

		/// <summary>
		/// When a bound is null, the property is left out of the JSON entirely instead of being
		/// sent as null.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public int? priceMinCents { get; set; }
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public int? priceMaxCents { get; set; }

		public bool verbose { get; set; }
	}

	public class InvoiceReportRequest : APIRequestBase
	{
		public Params @params { get; set; }

		public InvoiceReportRequest() : base()
		{
			method = "invoiceReport";
		}

		public InvoiceReportRequest(DateTime start, DateTime end, string accountId)
			: this()
		{
			@params = new Params { startDate = start.ToString("yyyy-MM-ddTHH:mm:ssZ"), endDate = end.ToString("yyyy-MM-ddTHH:mm:ssZ"), password = "<SERVICE_PASSWORD>", verbose = true };
		}

		public InvoiceReportRequest(Params parameters)
			: this()
		{
			@params = parameters;
		}
	}
}
