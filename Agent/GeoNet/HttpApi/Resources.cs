/*
 * Exposes the embedded web-client files as streams read from this assembly's manifest resources:
 * the page, the bundled script, the stylesheet and the Modernizr script. Each name is built from
 * this class's namespace, "FromHttpClient." and the file name. A new stream opens on every access,
 * and a name that doesn't match yields null.
 */
using System.IO;
using System.Reflection;

namespace Agent.GeoNet.HttpApi
{
    public static class Resources
    {
        public static Stream Html
        {
            get { return Assembly.GetExecutingAssembly().GetManifestResourceStream( typeof( Resources ).Namespace + ".FromHttpClient.index.html" ); }
        }

        public static Stream AppJavascript
        {
            get { return Assembly.GetExecutingAssembly().GetManifestResourceStream( typeof( Resources ).Namespace + ".FromHttpClient.main-built.js" );}
        }

        public static Stream AppCss
        {
            get { return Assembly.GetExecutingAssembly().GetManifestResourceStream( typeof( Resources ).Namespace + ".FromHttpClient.app.min.css" ); }
        }

        public static Stream Modernizerjs
        {
            get { return Assembly.GetExecutingAssembly().GetManifestResourceStream(typeof(Resources).Namespace + ".FromHttpClient.modernizr.js"); }
        }
    }
}
