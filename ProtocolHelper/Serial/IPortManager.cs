using System;
using System.Threading.Tasks;

namespace ProtocolHelper.Serial
{
    /// <summary>
    /// A connection to a device that sends a request and returns the device's reply.
    /// </summary>
    public interface IPortManager : IDisposable
    {
        string PortName { get; }

        /// <summary>
        /// One try with the port's own timeout.
        /// </summary>
        byte[] SendAndReceive(byte[] request, SerialPortManager.PredicateDelegate finishedRead);

        /// <summary>
        /// Sends the request and collects the reply until finishedRead accepts it; a try ends when
        /// nothing arrives for timeoutMs, and the request is sent again up to tries times.
        /// </summary>
        byte[] SendAndReceive(byte[] request, SerialPortManager.PredicateDelegate finishedRead, int tries, int timeoutMs);

        Task<byte[]> SendAndReceiveAsync(byte[] request);
    }
}
