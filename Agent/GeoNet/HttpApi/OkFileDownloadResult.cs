/*
 * An IHttpActionResult that sends a stream as a file download. The constructor rejects any null
 * argument. Executing the result builds a 200 response whose body is the stream, typed with the
 * given content type and marked as an attachment under the given file name.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Net.Http;

namespace Agent.GeoNet.HttpApi
{
    public class OkFileDownloadResult : IHttpActionResult
    {
        public OkFileDownloadResult(Stream fileContents, string contentType, string downloadFileName)
        {
            if (fileContents == null)
            {
                throw new ArgumentNullException("fileContents");
            }

            if (contentType == null)
            {
                throw new ArgumentNullException("contentType");
            }

            if (downloadFileName == null)
            {
                throw new ArgumentNullException("downloadFileName");
            }

            FileContents = fileContents;
            ContentType = contentType;
            DownloadFileName = downloadFileName;
        }

        public Stream FileContents { get; private set; }
        public string ContentType { get; private set; }
        public string DownloadFileName { get; private set; }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            // The response is built synchronously and wrapped in a completed task, and the
            // cancellation token is not consulted.
            return Task.FromResult(Execute());
        }

        private HttpResponseMessage Execute()
        {
            var message = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StreamContent(FileContents)
            };
            // MediaTypeHeaderValue.Parse throws FormatException on a malformed type string. A bad
            // ContentType therefore fails only here, when the result is executed, and not in the
            // constructor.
            message.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(ContentType);
            message.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = DownloadFileName };

            return message;
        }
    }
}
