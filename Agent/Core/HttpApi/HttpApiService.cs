/*
 * Serves a local Web API over HttpListener. Once the bus reports that it is initialized, the
 * service builds the Web API configuration, wraps an HttpServer in an HttpMessageInvoker and
 * starts a background Listen loop. Each received context goes to Answer without being awaited.
 * Answer turns the listener request into an HttpRequestMessage, sends it through the invoker and
 * writes the buffered answer back. A failed request is logged and its connection is aborted.
 * Dispose closes the listener, which ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Filters;
using System.Web.Http.Hosting;
using Agent.Common;
using Agent.Core.Logging;
using Agent.Core.Services;
using Unity;

namespace Agent.Core.HttpApi
{
    /// <summary>
    /// Hosts the Web API controllers: each request an HttpListener receives is handed to a Web API
    /// HttpServer, and its answer (status, headers, body) is copied back. Controllers are built
    /// from the container the agent fills.
    /// </summary>
    public class HttpApiService : ApplicationServiceBase
    {
        /// <summary>
        /// The one local address the agent serves; read before any service exists.
        /// </summary>
        public static readonly string HttpApiAddress = "http://localhost:8734/";

        /// <summary>
        /// _listener and _invoker stay null until ServiceBus_Initialized runs; Dispose tests
        /// _listener for that.
        /// </summary>
        private readonly IUnityContainer _container;
        private readonly string _address;
        private HttpListener _listener;
        private HttpMessageInvoker _invoker;

        /// <param name="container">Builds the controllers.</param>
        /// <param name="address">Listens here instead of HttpApiAddress when given.</param>
        public HttpApiService(IUnityContainer container, string address = null)
        {
            if (container == null)
            {
                throw new ArgumentNullException(nameof(container));
            }
            _container = container;
            // HttpListener only accepts a prefix ending in "/", so a given address must end in
            // one.
            _address = address ?? HttpApiAddress;
        }

        public override string ThisClassName => "Agent.Core.HttpApi.HttpApiService";

        /// <summary>
        /// Starts listening once the bus has started its services.
        /// </summary>
        protected override void ServiceBus_Initialized()
        {
            var config = new HttpConfiguration();
            // Routes come only from route attributes on the controllers; no convention routes are
            // mapped.
            config.MapHttpAttributeRoutes();
            config.DependencyResolver = new UnityWebApiDependencyResolver(_container);
            // Added after the built-in formatters; content negotiation picks it when the request's
            // Accept header names one of its media types.
            config.Formatters.Add(new TextFormatter());
            config.Filters.Add(new UserReminderFilter());
            // The server is not disposed with the service: that would dispose the container, which
            // the bus shares.
            _invoker = new HttpMessageInvoker(new HttpServer(config), false);

            _listener = new HttpListener();
            _listener.Prefixes.Add(_address);
            // Start throws an HttpListenerException if the prefix cannot be registered, for
            // example when the port is taken or access is denied.
            _listener.Start();
            // The task is not awaited, so the loop runs on a pool thread while this method
            // returns.
            Task.Run(Listen);
        }

        private async Task Listen()
        {
            // Closing the listener in Dispose makes the pending GetContextAsync throw; the filter
            // below then turns that into a normal exit.
            while (!IsDisposed)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (IsDisposed)
                {
                    return;
                }
                // The task is discarded so that requests are answered concurrently. Answer catches
                // its own exceptions.
                var _ = Answer(context);
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                if (context.Request.HasEntityBody)
                {
                    // The body is streamed from the listener, not copied, and is read only when
                    // the Web API reads the content.
                    request.Content = new StreamContent(context.Request.InputStream);
                }
                foreach (string name in context.Request.Headers)
                {
                    var values = context.Request.Headers.GetValues(name);
                    // Content headers such as Content-Type are refused as request headers and go
                    // on the content instead. Without a body they are dropped.
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                    {
                        request.Content?.Headers.TryAddWithoutValidation(name, values);
                    }
                }
                // Web API's IsLocal check reads this property as a Lazy<bool>; here it is answered
                // from the listener request.
                request.Properties[HttpPropertyKeys.IsLocalKey] = new Lazy<bool>(() => context.Request.IsLocal);

                using (var answer = await _invoker.SendAsync(request, CancellationToken.None))
                {
                    var response = context.Response;
                    response.StatusCode = (int)answer.StatusCode;
                    foreach (var header in answer.Headers)
                    {
                        // Transfer-Encoding is skipped because the body is sent with an explicit
                        // length set below.
                        if (header.Key != "Transfer-Encoding")
                        {
                            response.AddHeader(header.Key, string.Join(", ", header.Value));
                        }
                    }
                    // The whole body is buffered so its length is known before anything is
                    // written.
                    var body = answer.Content == null ? new byte[0] : await answer.Content.ReadAsByteArrayAsync();
                    if (answer.Content != null)
                    {
                        foreach (var header in answer.Content.Headers)
                        {
                            if (header.Key == "Content-Type")
                            {
                                response.ContentType = string.Join(", ", header.Value);
                            }
                            else if (header.Key != "Content-Length")
                            {
                                response.AddHeader(header.Key, string.Join(", ", header.Value));
                            }
                        }
                    }
                    response.ContentLength64 = body.Length;
                    await response.OutputStream.WriteAsync(body, 0, body.Length);
                    // Close sends the response and ends the exchange.
                    response.Close();
                }
            }
            catch (Exception e)
            {
                ApplicationLog.UseGlobalLogger(MessageLevel.Error, ThisClassName, "Request " + context.Request.Url + " failed: " + e);
                // Abort drops the connection without a complete response, which also covers a
                // failure after part of the response was written.
                context.Response.Abort();
            }
        }

        protected override void Dispose(bool disposing)
        {
            // When ServiceBus_Initialized never ran, both fields are null and there is nothing to
            // close.
            if (disposing && _listener != null)
            {
                _listener.Close();
                _invoker.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Writes a string as it is, for the web client's page, script and style sheet.
        /// </summary>
        private class TextFormatter : MediaTypeFormatter
        {
            public TextFormatter()
            {
                SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));
                SupportedMediaTypes.Add(new MediaTypeHeaderValue("application/javascript"));
                SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/css"));
                // UTF8Encoding(false) writes no byte order mark.
                SupportedEncodings.Add(new UTF8Encoding(false));
            }

            public override bool CanReadType(Type type)
            {
                // It never reads request bodies; those are left to the other formatters.
                return false;
            }

            public override bool CanWriteType(Type type)
            {
                return type == typeof(string);
            }

            public override Task WriteToStreamAsync(Type type, object value, Stream writeStream, HttpContent content, TransportContext transportContext)
            {
                // SelectCharacterEncoding uses the content's charset if it names a supported
                // encoding, else the first supported one. A null string is written as an empty
                // body.
                var bytes = SelectCharacterEncoding(content?.Headers).GetBytes((string)value ?? "");
                return writeStream.WriteAsync(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Logs what a controller throws; a message that begins "USERREMINDER" is meant for the
        /// user and goes to the client as the error's message.
        /// </summary>
        private class UserReminderFilter : ExceptionFilterAttribute
        {
            public override void OnException(HttpActionExecutedContext context)
            {
                var message = context.Exception.Message;
                // The full exception goes to the log, not only its message.
                ApplicationLog.UseGlobalLogger(MessageLevel.Error, "Agent.Core.HttpApi.HttpApiService", context.Request.RequestUri + ": " + context.Exception);
                if (message.StartsWith("USERREMINDER"))
                {
                    // The message is sent with status 500. Other exceptions leave Response unset,
                    // so Web API's default error answer is used.
                    context.Response = context.Request.CreateErrorResponse(HttpStatusCode.InternalServerError, message);
                }
            }
        }
    }
}
