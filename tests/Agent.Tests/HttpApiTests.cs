using System.Net;
using System.Net.Sockets;

namespace Agent.Tests
{
    public class HttpApiTests
    {
        /// <summary>
        /// A loopback address on a port that nothing listens on, so each test has its own.
        /// </summary>
        internal static string FreeLoopbackAddress()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://localhost:" + port + "/";
        }
    }
}
