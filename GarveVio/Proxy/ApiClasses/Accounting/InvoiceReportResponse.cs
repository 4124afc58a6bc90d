/*
 * Shape of the invoiceReport reply: a list of invoices, each with header fields and a list of line
 * items. Both types override ToString to give one comma-separated line for logs or exports.
 */
using System;
using System.Collections.Generic;

namespace GarveVio.Proxy.ApiClasses.Accounting
{
	public class LineItem
	{
		public string date { get; set; }
		public string sku { get; set; }
		public string description { get; set; }
		public double rate { get; set; }
		public int quantity { get; set; }
		public int lineTotalCents { get; set; }

		public override string ToString()
		{
			return String.Format("{0}, {1}, {2}, {3}, {4}, {5}", date, sku, description, rate, quantity, lineTotalCents);
		}
	}

	public class Result
	{
		public int number { get; set; }
		public string status { get; set; }
		public string created { get; set; }
		public int total { get; set; }
		public List<LineItem> lineItems { get; set; }
		public string last4 { get; set; }
		public string accountId { get; set; }
		public string accountName { get; set; }

		public override string ToString()
		{
			// total is treated as cents and divided by 100 before currency formatting in the
			// current culture, so a total of 12345 prints as 123.45 with the culture's currency
			// symbol.
			return String.Format("Invoice, {0}, {1}, {2}, {3}, {4:C}", accountName, number, status, created, total / (double)100);
		}
	}

	public class InvoiceReportResponse
	{
		public string jsonrpc { get; set; }
		public Int32 id { get; set; }
		public List<Result> result { get; set; }
	}
}
