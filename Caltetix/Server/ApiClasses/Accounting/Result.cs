/*
 * Shapes the invoice reply: InvoiceReportResponse holds a list of Report invoices, each with its
 * LineItem rows, and both types give a comma-separated ToString for plain text output.
 */
using System.Collections.Generic;

namespace Caltetix.Server.ApiClasses.Accounting
{
    public class LineItem
    {
        public string date { get; set; }
        public string sku { get; set; }

        public string description { get; set; }

        public double rate { get; set; }

        public int quantity { get; set; }

        public int lineTotalCents { get; set; }

        /// <summary>
        /// Fields appear in declaration order; rate uses the current culture's number format.
        /// </summary>
        public override string ToString()
        => $"{date}, {sku}, {description}, {rate}, {quantity}, {lineTotalCents}";
    }

    public class Report
    { 
        public int number { get; set; }

        public string status { get; set; }

        public string created { get; set; }

        public int total { get; set; }

        public List<LineItem> lineItems { get; set; }

        public string last4 { get; set; }

        public string accountId { get; set; }

        public string accountName { get; set; }

        /// <summary>
        /// total is divided by 100m to get a decimal, so 12345 prints as 123.45 in the current
        /// culture's currency format.
        /// </summary>
        public override string ToString()
        => $"Invoice, {accountName}, {number}, {status}, {created}, {total/100m:C}";
    }


    public class InvoiceReportResponse : APIMessageBase
    {
        public List<Report> result { get; set; }
    }
}
