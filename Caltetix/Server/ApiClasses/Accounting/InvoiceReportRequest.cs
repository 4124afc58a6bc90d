/*
 * Builds the getInvoice request. Each constructor first runs the parameterless one, which sets the
 * method name. It then fills @params either from a start and end date or from a parameter object
 * the caller has already built.
 */
using System;

namespace Caltetix.Server.ApiClasses.Accounting
{
    public class InvoiceReportRequest : APIRequestBase
    {
        public InvoiceRequestParams @params { get; set; }

        public InvoiceReportRequest()
        {
            this.method = "getInvoice";
        }

        /// <summary>
        /// Dates are formatted as given, with no time zone conversion, so the trailing Z is only a
        /// literal suffix; verbose is always on in this overload.
        /// </summary>
        public InvoiceReportRequest(DateTime start, DateTime end, string accountId) : this()
        {
            @params = new InvoiceRequestParams()
            {
                // iso8601 time format is: 1970-01-01T00:00:00Z
                startDate = start.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                endDate = end.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                password = "<PASSWORD>",
                verbose = true
            };
        }

        /// <summary>
        /// Keeps the caller's object by reference, so later edits to it change this request.
        /// </summary>
        public InvoiceReportRequest(InvoiceRequestParams parameters) : this()
        {
            @params = parameters;
        }
    }
}
