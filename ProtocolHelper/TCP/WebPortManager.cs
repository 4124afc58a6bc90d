/*
 * Sends each request as the body of an HTTP POST to a fixed URL and returns the whole reply body.
 * Each try builds a new HttpWebRequest, and finishedRead checks the complete body once rather than
 * bytes as they arrive. A WebException or IOException fails the try and starts the next one. An
 * error status that carries a body is read the same way as a success.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using ProtocolHelper.Serial;

namespace ProtocolHelper.TCP
{
    /// <summary>
    /// Posts the request body (JSON) to a URL and returns the body of the reply.
    /// </summary>
    public class WebPortManager : IPortManager
    {
        /// <summary>
        /// In milliseconds, so 100 s when the caller gives no timeout.
        /// </summary>
        private const int DefaultTimeout = 100000;

        private readonly string _url;

        public WebPortManager(string url)
        {
            _url = url;
        }

        public string PortName => _url;

        public byte[] SendAndReceive(byte[] request, SerialPortManager.PredicateDelegate finishedRead)
        {
            return SendAndReceive(request, finishedRead, 1, DefaultTimeout);
        }

        /// <summary>
        /// Returns null when no try gets a reply that finishedRead accepts.
        /// </summary>
        public byte[] SendAndReceive(byte[] request, SerialPortManager.PredicateDelegate finishedRead, int tries, int timeoutMs)
        {
            for (var i = 0; i < Math.Max(tries, 1); i++)
            {
                try
                {
                    var webRequest = CreateRequest(request.Length);
                    // Timeout bounds getting the request stream and the response; ReadWriteTimeout
                    // bounds the reads and writes on those streams.
                    webRequest.Timeout = timeoutMs;
                    webRequest.ReadWriteTimeout = timeoutMs;
                    using (var body = webRequest.GetRequestStream())
                        body.Write(request, 0, request.Length);

                    byte[] reply;
                    try
                    {
                        using (var response = webRequest.GetResponse())
                            reply = ReadBody(response);
                    }
                    catch (WebException e) when (e.Response != null)
                    {
                        // an error status may still carry a JSON error reply
                        using (var response = e.Response)
                            reply = ReadBody(response);
                    }

                    // When the predicate rejects the body, the loop sends the request again.
                    if (finishedRead == null || finishedRead(ref reply))
                        return reply;
                }
                catch (WebException)
                {
                }
                catch (IOException)
                {
                }
            }
            // Unlike PortManagerBase, failure returns null rather than the last bytes received.
            return null;
        }

        public async Task<byte[]> SendAndReceiveAsync(byte[] request)
        {
            // Makes a single try with no timeout set, and a WebException, even for an error
            // status, reaches the caller through the task.
            var webRequest = CreateRequest(request.Length);
            using (var body = await webRequest.GetRequestStreamAsync())
                await body.WriteAsync(request, 0, request.Length);
            using (var response = await webRequest.GetResponseAsync())
                return ReadBody(response);
        }

        private HttpWebRequest CreateRequest(int length)
        {
            var webRequest = (HttpWebRequest)WebRequest.Create(_url);
            webRequest.Method = "POST";
            webRequest.ContentType = "application/json";
            webRequest.ContentLength = length;
            return webRequest;
        }

        private static byte[] ReadBody(WebResponse response)
        {
            using (var stream = response.GetResponseStream())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Nothing to release, since no connection is kept between calls.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
