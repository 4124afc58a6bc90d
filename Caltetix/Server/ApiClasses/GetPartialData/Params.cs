/*
 * Parameters for getPartialPackets. GetPartialDataQuery sets address, page, format and the
 * optional dates, and leaves apiToken and pageSize at their defaults unless the caller sets them.
 */
namespace Caltetix.Server.ApiClasses.GetPartialData
{
    public class Params
    {
        public string apiToken { get; set; }

        public string address { get; set; }

        public string startDate { get; set; }

        public string endDate { get; set; }

        public int format { get; set; }
        public int page { get; set; }
        public int pageSize { get; set; }
    }
}
