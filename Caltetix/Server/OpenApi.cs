/*
 * Wraps a remote JSON API as static calls. Each method builds a query object, sends it through a
 * QueryAndResponse transport bound to a WebPortManager, and reads the typed response.
 * FinishedWebRequest decides when a reply is complete, by checking that its braces balance. The
 * shared PortManager points at the default URL until UseDevServerUrl swaps in the dev URL, while
 * RegisterDevice and GetInvoiceReport build their own managers. Observation reads come in single,
 * paged, parallel and async forms; the parallel ones cap concurrency, only log failures, and leave
 * failed queries out of their results. WriteData turns (time, value, type) tuples into
 * comma-separated rows grouped by timestamp.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using Agent.Core.Settings;
using ProtocolHelper.TCP;
using Caltetix.Server.ApiClasses.RegisterDevice;
using Caltetix.Server.ApiClasses.Logger;

using Caltetix.Server.ApiClasses.DataSeries;
using Agent.Core.Logging;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading;
using Formatting = Newtonsoft.Json.Formatting;
using Caltetix.Server.Exceptions;

using Caltetix.Server.ApiClasses.Accounting;

namespace Caltetix.Server
{
    public static class OpenApi
    {
        #region server setup & access for API

        static WebPortManager _portManager;

        public static ISettingsProvider SettingsProvider { get { return ApplicationSettings.GetGlobalSettingsProvider(); } }

        static string DefaultUrl { get { return SettingsProvider.GetSetting("Agent", "DefaultApiUrl", "https://data.vendor.example"); } }
        static string DevUrl { get { return SettingsProvider.GetSetting("Agent", "DevApiUrl", "https://dev.vendor.example"); } }

        /// <summary>
        /// Until UseDevServerUrl stores a manager, every read builds a new one for DefaultUrl, so a
        /// changed DefaultApiUrl setting takes effect on the next call; after the switch, every
        /// method that goes through PortManager shares the one dev manager.
        /// </summary>
        static WebPortManager PortManager { get { if (_portManager == null) return new WebPortManager(DefaultUrl); else return _portManager; } }
        
        

        public static void UseDevServerUrl()
        {
            // This affects only methods that use PortManager; RegisterDevice and GetInvoiceReport
            // construct their own managers and are not redirected by it.
            _portManager = new WebPortManager(DevUrl);
        }
        
        public static string RegisterDevice(string ApiUrl, string apiToken, string serialId)
        {
            // A token that starts with "token:" in any letter case loses its first six characters,
            // so "Token:abc" is sent as "abc".
            if (apiToken.ToUpper().StartsWith("TOKEN:"))
                apiToken = apiToken.Remove(0, 6); //Remove "Token: "

            WebPortManager webPortManager = new WebPortManager(ApiUrl);

            RegisterDeviceQuery query = new RegisterDeviceQuery(serialId);
            query.id = 42;
            query.@params.apiToken = apiToken;

            RegisterDeviceResponse response = new RegisterDeviceResponse();

            QueryAndResponse<RegisterDeviceQuery, RegisterDeviceResponse> transport = new QueryAndResponse<RegisterDeviceQuery, RegisterDeviceResponse>(webPortManager, FinishedWebRequest);

            if (transport.SendAndReceive(query, ref response))
            {
            }

            return response.result.accessLevel;
        }

        /// <summary>
        /// A web response is complete once it holds at least one opening brace and as many closing braces
        /// </summary>
        public static bool FinishedWebRequest(ref byte[] response)
        {
            int openBraces = 0;
            int closeBraces = 0;

            // Only totals are compared, not nesting: {"a":{}} gives 2 and 2 and counts as
            // finished, while {"a":{ gives 2 and 0 and does not.
            openBraces += response.Count(b => b == '{');
            closeBraces += response.Count(b => b == '}');

            // An empty buffer, or one with no opening brace, is reported as unfinished even if its
            // close-brace count is also zero.
            if (openBraces == 0)
                return false;

            return openBraces == closeBraces;
        }

        public static void GetInvoiceReport(DateTime startTime, DateTime endTime, string status, string email , bool b)
        { 
        
                string account = "ADMIN_ACCOUNT_ID";

                WebPortManager webPortManager = new WebPortManager(DefaultUrl);
                InvoiceReportRequest query = new InvoiceReportRequest(startTime, endTime, account);

                InvoiceReportResponse response = new InvoiceReportResponse();

                QueryAndResponse<InvoiceReportRequest, InvoiceReportResponse> transport = new QueryAndResponse<InvoiceReportRequest, InvoiceReportResponse>(webPortManager, FinishedWebRequest);

                transport.SendAndReceive(query, ref response);

                // Each call overwrites this fixed file, and only reports whose total is at least 1
                // are written, one ToString() line per report.
                StreamWriter sw = new StreamWriter(@"C:\temp\invoices.txt");
                foreach (Report re in response.result)
                {
                    if (re.total >= 1)
                    {
                        sw.WriteLine(re.ToString());
                    }

                }
                sw.Flush();
                sw.Close();


        }

        /// <summary>
        /// Gets a listing of all devices control at that api's token level
        /// </summary>
        /// <returns></returns>
        public static List<string> FindLoggers(string apiToken)
        {
            FindLoggersQuery query = new FindLoggersQuery(new FindLoggersParams() { apiToken = apiToken});

            FindLoggersResponse response = new FindLoggersResponse();

            QueryAndResponse<FindLoggersQuery, FindLoggersResponse> transport = new QueryAndResponse<FindLoggersQuery, FindLoggersResponse>(PortManager, FinishedWebRequest);

            if (transport.SendAndReceive(query, ref response))
            {
            }

            return response.Result.DeviceIds;
        }

        public static List<string> FindLoggers(string apiToken, string gateway)
        {
            // Properties = { ... } is a nested object initializer: it sets Gateway on the
            // Properties object FindLoggersParams already holds instead of assigning a new one, so
            // that object must exist once the constructor has run.
            FindLoggersQuery query = new FindLoggersQuery(new FindLoggersParams() { apiToken = apiToken, Properties = { Gateway = gateway } });

            FindLoggersResponse response = new FindLoggersResponse();

            QueryAndResponse<FindLoggersQuery, FindLoggersResponse> transport = new QueryAndResponse<FindLoggersQuery, FindLoggersResponse>(PortManager, FinishedWebRequest);

            if (transport.SendAndReceive(query, ref response))
            {
            }

            return response.Result.DeviceIds;
        }

        public static List<string> FindLoggers(string apiToken, string[] nodeTypes)
        {
            // This uses the same nested initializer as the gateway overload; ToList copies
            // nodeTypes, and a null array throws ArgumentNullException there before any request is
            // sent.
            FindLoggersQuery query = new FindLoggersQuery(new FindLoggersParams() { apiToken = apiToken, Properties = { NodeTypes = nodeTypes.ToList() } });

            FindLoggersResponse response = new FindLoggersResponse();

            QueryAndResponse<FindLoggersQuery, FindLoggersResponse> transport = new QueryAndResponse<FindLoggersQuery, FindLoggersResponse>(PortManager, FinishedWebRequest);

            if (transport.SendAndReceive(query, ref response))
            {
            }

            return response.Result.DeviceIds;
        }

        /// <summary>
        /// Gets all the details for a logger
        /// </summary>
        /// <param name="apiToken"></param>
        /// <param name="serialId"></param>
        /// <returns></returns>
        public static Logger GetLogger(string apiToken, int serialId)
        {

            GetLoggerQuery query = new GetLoggerQuery(apiToken, serialId.ToString());

            GetLoggerResponse response = new GetLoggerResponse();

            QueryAndResponse<GetLoggerQuery, GetLoggerResponse> transport = new QueryAndResponse<GetLoggerQuery, GetLoggerResponse>(PortManager, FinishedWebRequest);

            if (transport.SendAndReceive(query, ref response))
            {

            }

            return response.Result;
        }

        /// <summary>
        /// Get a listing of all data series associated with a device (based on api token provided)
        /// </summary>
        /// <param name="apiToken"></param>
        /// <returns></returns>
        public static List<DataSeriesResult> FindDataSeries(string apiToken, int serialId)
        {
            FindDataSeriesQuery query = new FindDataSeriesQuery();
            query.@params.apiToken = apiToken;
            query.@params.serialId = serialId.ToString();

            FindDataSeriesResponse response = new FindDataSeriesResponse();

            QueryAndResponse<FindDataSeriesQuery, FindDataSeriesResponse> transport = new QueryAndResponse<FindDataSeriesQuery, FindDataSeriesResponse>(PortManager, FinishedWebRequest);

            if (transport.SendAndReceive(query, ref response))
            {

            }

            return response.result;

        }

        /// <summary>
        /// Gets the metrics of a device, restricted by the given filters
        /// </summary>
        /// <param name="apiToken"></param>
        /// <param name="serialId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public static MetricsResult FindMetrics(string apiToken, string serialId, ObservationFilters filter)
        {

            FindMetricsQuery query = new FindMetricsQuery();
            query.@params.apiToken = apiToken;            
            query.@params.serialId = serialId;
            query.@params.filters = filter;

            MetricsResponse response = new MetricsResponse();

            QueryAndResponse<FindMetricsQuery, MetricsResponse> transport = new QueryAndResponse<FindMetricsQuery, MetricsResponse>(PortManager, FinishedWebRequest);

            if (transport.SendAndReceive(query, ref response))
            {

            }

            return response.result;

        }

        public static int GetObservationCounts(DataSeriesParams parameters)
        {
            // With one observation per page, the page count the server reports is read as the
            // number of observations. The caller's parameters object keeps page = 1 and pageSize =
            // 1 after this call.
            parameters.pageSize = 1;
            parameters.page = 1;
            ObservationResult result = GetObservation(parameters);
            return result.totalPages;
        }

        static ObservationResult GetObservation(DataSeriesParams parameters)
        {
            DataSeriesQuery query = new DataSeriesQuery(parameters);

            DataSeriesResponse response = new DataSeriesResponse();

            QueryAndResponse<DataSeriesQuery, DataSeriesResponse> transport = new QueryAndResponse<DataSeriesQuery, DataSeriesResponse>(PortManager, FinishedWebRequest);

            if (transport.SendAndReceive(query, ref response))
            {

            }

            return response.result;
        }

        public static Dictionary<DateTime, double> GetObservations(DataSeriesParams parameters)
        {
            
            DataSeriesQuery query = new DataSeriesQuery(parameters);            
            DataSeriesResponse response = new DataSeriesResponse();

            QueryAndResponse<DataSeriesQuery, DataSeriesResponse> transport = new QueryAndResponse<DataSeriesQuery, DataSeriesResponse>(PortManager, FinishedWebRequest);

            if (transport.SendAndReceive(query, ref response))
            {

            }

            // ToDictionary throws ArgumentException if two observations in the response share a
            // timestamp.
            return response.result.observations.ToDictionary(obs => obs.time, obs => obs.value);
        }

        static string ThisClassName = "Caltetix.Server.OpenApi";

        static int batchSizeDefault = 100;


        public static async Task<List<ObservationResult>> GetObservationsAsync(List<DataSeriesParams> parameters)
        {

            QueryAndResponse<DataSeriesQuery, DataSeriesResponse> transport =
                new QueryAndResponse<DataSeriesQuery, DataSeriesResponse>(PortManager, FinishedWebRequest);
            ConcurrentBag<DataSeriesResponse> obsList = new ConcurrentBag<DataSeriesResponse>();

            // Exception collection
            ConcurrentQueue<Exception> exceptions = new ConcurrentQueue<Exception>();

            // Atomic query ID counter
            int queryId = 0;

            int maxParalleleProcesses = 10;
            // Limit the number of concurrent tasks
            var semaphore = new SemaphoreSlim(maxParalleleProcesses);

            // Select is lazy, so each lambda starts when Task.WhenAll enumerates the sequence. The
            // semaphore lets at most 10 of them past WaitAsync at once, and all of them share one
            // transport.
            var tasks = parameters.Select(async param =>
            {
                await semaphore.WaitAsync();  // Wait for an available slot

                try
                {
                    // The id is taken only after a slot is obtained, so ids follow the order in
                    // which queries got slots; the returned list is sorted by these ids.
                    var dsq = new DataSeriesQuery(param)
                    {
                        id = Interlocked.Increment(ref queryId)
                    };

                    try
                    {
                        var response = await transport.SendAndReceiveAsync(dsq);  // Await the async operation
                        obsList.Add(response);
                    }
                    catch (Exception ex)
                    {
                        // A failed query is recorded and skipped, so the returned list can be
                        // shorter than parameters; the outer finally still releases the slot.
                        exceptions.Enqueue(new Exception($"Error processing query ID {dsq.id}: {ex.Message}", ex));
                    }
                }
                finally
                {
                    semaphore.Release();  // Release the slot
                }
            });

            await Task.WhenAll(tasks);  // Await all tasks

            // Handle exceptions
            foreach (var ex in exceptions)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Error, ThisClassName, ex.Message);
            }

            // Collected exceptions are only logged, not rethrown; each successful response
            // contributes its result, in id order.
            return obsList.OrderBy(o => o.id).Select(obsResponse => obsResponse.result).ToList();           
        }

        public static List<ObservationResult> GetObservations(List<DataSeriesParams> parameters, int parallelLimit)
        {

            QueryAndResponse<DataSeriesQuery, DataSeriesResponse> transport = 
                new QueryAndResponse<DataSeriesQuery, DataSeriesResponse>(PortManager, FinishedWebRequest);
            ConcurrentBag<DataSeriesResponse> obsList = new ConcurrentBag<DataSeriesResponse>();

            // Exception collection
            ConcurrentQueue<Exception> exceptions = new ConcurrentQueue<Exception>();

            // Parallel options
            ParallelOptions options = new ParallelOptions
            {
                MaxDegreeOfParallelism = parallelLimit //number of parallel requests
            };

            // Atomic query ID counter
            int queryId = 0;


            // parallelLimit goes to MaxDegreeOfParallelism, where -1 means no limit and 0 makes
            // Parallel.ForEach throw ArgumentOutOfRangeException. The call blocks until every item
            // has been processed.
            Parallel.ForEach(parameters, options, param =>
            {

                try
                {
                    // Interlocked.Increment gives each query a distinct id even though iterations
                    // run on several threads; the results are later sorted by it.
                    DataSeriesQuery dsq = new DataSeriesQuery(param) { id = Interlocked.Increment(ref queryId) };
                    DataSeriesResponse response = new DataSeriesResponse();
                    transport.SendAndReceive(dsq, ref response);
                    obsList.Add(response);
                }
                catch (Exception ex)
                {
                    exceptions.Enqueue(new ServerResponseException($"{ex.Message} for query id {queryId}"));
                }

                
            });

            // Handle exceptions
            foreach (var ex in exceptions)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Error, ThisClassName, ex.Message);
            }

            // Flatten to List
            return obsList.OrderBy(o => o.id).Select(obsResponse => obsResponse.result).ToList();

        }

        public static Dictionary<DateTime , double> GetObservations(List<DataSeriesParams> parameters)
        {

            QueryAndResponse<DataSeriesQuery, DataSeriesResponse> transport =
                new QueryAndResponse<DataSeriesQuery, DataSeriesResponse>(PortManager, FinishedWebRequest);
            ConcurrentBag<Observation> bulkObservations = new ConcurrentBag<Observation>();

            // Exception collection
            ConcurrentQueue<Exception> exceptions = new ConcurrentQueue<Exception>();

            // Parallel options
            ParallelOptions options = new ParallelOptions
            {
                MaxDegreeOfParallelism = 10 // Adjust as needed
            };

            // Up to 10 series are fetched at once, and their observations are poured into one
            // unordered bag. When a timestamp appears in two series, which value survives depends
            // on the order in which the bag is enumerated, not on the input order.
            Parallel.ForEach(parameters, options, param =>
            {
                try
                {
                    DataSeriesQuery query = new DataSeriesQuery(param);
                    DataSeriesResponse response = new DataSeriesResponse();
                    transport.SendAndReceive(query, ref response);

                    foreach (var observation in response.result.observations)
                    {
                        bulkObservations.Add(observation);
                    }
                }
                catch (Exception ex)
                {
                    exceptions.Enqueue(ex);
                }
            });

            // Handle exceptions
            foreach (var ex in exceptions)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Error, ThisClassName, ex.Message);
            }

            // A timestamp present in two series keeps a single value.
            return bulkObservations.GroupBy(obs => obs.time).ToDictionary(g => g.Key, g => g.First().value);
        }

        public static Dictionary<DateTime, double> GetObservationsOnly (DataSeriesParams parameters, int count, bool ascending)
        {
            ObservationResult obsResult = GetObservations(parameters, count, ascending);

            // GetObservations returns null when the very first page is empty; here that becomes an
            // empty dictionary.
            if ( obsResult == null )
            {
                return new Dictionary<DateTime, double>(); //empty
            }
                
            return obsResult.observations.ToDictionary(obs => obs.time, obs => obs.value);
        }

        public static ObservationResult GetObservations(DataSeriesParams parameters, int count, bool ascending)
        {
            ObservationResult obsResult = null;

            // Ascending reads request pages 1, 2, 3 and so on, while descending reads request
            // pages -1, -2 and so on. These assignments and the loop change the caller's
            // parameters object.
            parameters.page = ascending ? 1 : -1;
            parameters.format = 2; //set to JSON
            // For example, count 2500 gives pageSize 1000, so if every page is full, pages 1, 2
            // and 3 are read and 3000 observations come back, because the last page is not
            // trimmed; count 500 gives a single page of 500.
            parameters.pageSize = Math.Min(count, 1000); //cap page size at 1000

            try
            {
                do
                {
                    DataSeriesQuery query = new DataSeriesQuery(parameters);
                    DataSeriesResponse response = new DataSeriesResponse();

                    QueryAndResponse<DataSeriesQuery, DataSeriesResponse> transport = new QueryAndResponse<DataSeriesQuery, DataSeriesResponse>(PortManager, FinishedWebRequest);
                    transport.SendAndReceive(query, ref response);

                    // An empty page ends the loop early, so fewer than count observations can come
                    // back; if the first page is empty, obsResult stays null.
                    if (response.result.observations.Count == 0)
                        break;

                    // The first page's result object becomes the accumulator, and later pages are
                    // appended to its observation list.
                    if (obsResult == null)
                        obsResult = response.result;
                    else
                        obsResult.observations.AddRange(response.result.observations);

                    parameters.page = parameters.page + (ascending ? 1 : -1);

                } while ( obsResult.observations.Count < count);
            } 
            catch ( Exception)
            {
                throw;
            }

            return obsResult;
        }

        private static string NormalizeString(string input)
        {
            // For example, "12-34-56" becomes "123456".
            return input.Replace("-", "");
        }

        public static void WriteData(string path, List<Tuple<DateTime, double, string>> data)
        {
            // OrderBy is a stable sort, so for a repeated (time, type) pair the tuple that comes
            // later in the input still overwrites the earlier one in groupedData.
            var orderedData = data.OrderBy(d => d.Item3).ToList();

            // The file opens in append mode, so each call adds a new header row, then its data
            // rows, after whatever the file already holds.
            StreamWriter sw = new StreamWriter(path, true);

            // SortedDictionary keeps timestamps in ascending order, so the rows are written
            // chronologically.
            SortedDictionary<DateTime, Dictionary<string, double>> groupedData = new SortedDictionary<DateTime, Dictionary<string, double>>();

            // Group the data by timestamp
            foreach (var dataPoint in orderedData)
            {
                DateTime dateTime = dataPoint.Item1;
                double value = dataPoint.Item2;
                string typeName = dataPoint.Item3;

                if (!groupedData.ContainsKey(dateTime))
                {
                    groupedData[dateTime] = new Dictionary<string, double>();
                }

                groupedData[dateTime][typeName] = value;
            }

            // The columns are the distinct type names, and every row writes one cell per column in
            // the same enumeration order as the header.
            HashSet<string> nodeTypes = new HashSet<string>(orderedData.Select(d => d.Item3));

            // Build header row
            string header = "Timestamp," + string.Join(",", nodeTypes); 

            sw.WriteLine(header);

            // Write rows
            foreach (var entry in groupedData)
            {
                // Timestamps are printed to the minute, so two times within the same minute become
                // separate rows with the same label.
                string row = entry.Key.ToString("yyyy-MM-dd HH:mm");
                foreach(string type in nodeTypes)
                {
                    // InvariantCulture keeps the period as the decimal separator, so a value
                    // cannot add a stray comma. For example, with columns A and B, a time that
                    // holds only A = 1.5 yields a row ending ",1.5,".
                    row += "," + (entry.Value.ContainsKey(type) ? entry.Value[type].ToString(CultureInfo.InvariantCulture) : ""); //add value or empty (for average down the column) if type not in that time grouping
                }
                sw.WriteLine(row);
            }

            sw.Close();

        }

    }

    #endregion server setup & access for API

}
