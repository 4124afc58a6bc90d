using System;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Need some way to switch between sending commands over COM port or Ethernet.
    /// This encapsulates interesting parts.
    /// </summary>
    public interface ILC2Transport : IDisposable
    {
        /// <summary>
        /// Subscribe to this in order to know when data returns from LC2.
        /// </summary>
        event EventHandler<string> DataReceivedEvent;

        /// <summary>
        /// Open port or start listening
        /// </summary>
        void Open();

        /// <summary>
        /// Close port or stop listening.
        /// </summary>
        void Close();

        /// <summary>
        /// Make sure LC2 gets awake if it's not.
        /// </summary>
        void VerifyAwake(int maxSeconds = -1);

        /// <summary>
        /// Mark LC as asleep.
        /// </summary>
        void LC2IsAsleep();

        /// <summary>
        /// Mark LC as awake.
        /// </summary>
        void LC2IsAwake();

        /// <summary>
        /// Send data to LC.
        /// </summary>
        /// <param name="message">Bytes to send.  In LC2, each set of bytes has to end with CR.</param>
        void Send(string message);
    }
}
