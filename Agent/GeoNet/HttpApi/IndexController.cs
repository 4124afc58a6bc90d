/*
 * Serves the web client. The root route returns the HTML page, and three more routes return its
 * script, its stylesheet and the Modernizr script. Each is read whole as text from Resources and
 * sent with status 200 and a matching media type.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace Agent.GeoNet.HttpApi
{
    public class IndexController : ApiController
    {
        /// <summary>
        /// OverrideActionFilters stops action filters from the global and controller scopes from
        /// running, so these page and asset requests skip them.
        /// </summary>
        [Route("")]
        [OverrideActionFilters]
        public HttpResponseMessage GetHtml()
        {
            var stream = new StreamReader(Resources.Html);
            var responseValue = stream.ReadToEnd();

            return Request.CreateResponse(HttpStatusCode.OK, responseValue, "text/html");
        }
        
        [Route("app.js")]
        [OverrideActionFilters]
        public HttpResponseMessage GetAppJavascript()
        {
            var stream = new StreamReader(Resources.AppJavascript);
            var responseValue = stream.ReadToEnd();

            return Request.CreateResponse(HttpStatusCode.OK,responseValue, "application/javascript");
        }

        [Route("app.css")]
        [OverrideActionFilters]
        public HttpResponseMessage GetAppCss()
        {
            var stream = new StreamReader(Resources.AppCss);
            var responseValue = stream.ReadToEnd();

            return Request.CreateResponse(HttpStatusCode.OK, responseValue, "text/css");
        }

        [Route("modernizr.js")]
        [OverrideActionFilters]
        public HttpResponseMessage GetModernizrjs()
        {
            var stream = new StreamReader(Resources.Modernizerjs);
            var responseValue = stream.ReadToEnd();

            return Request.CreateResponse(HttpStatusCode.OK, responseValue, "application/javascript");
        }
    }
}
