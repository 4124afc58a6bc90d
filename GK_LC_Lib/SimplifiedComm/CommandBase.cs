using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Base class for LC2 commands
    ///
    /// Notes:
    /// The base class (SendAndReceive) assumes when you send an
    /// LC2 command you get back:
    /// - Some characters (echo of your command)
    /// - Data related to the command
    /// - The final asterisk (*) indicating "done".
    /// And it just returns all this data.
    ///
    /// However the helper methods (SendReceiveAndMatch, SendReceiveMatchGetLine, StartParsingResult) assume:
    /// You give it a regular expression describing a valid response.
    /// - Some characters (echo of your command -- possibly none)
    /// - Data related to the command
    /// When the class you send data, and get back an asterisk and a bunch of data.  The class snarfs up all
    /// the data and lets you search it for a known good line.
    /// </summary>
    public class CommandBase
    {
        /// <summary>
        /// Matches an optional sign, digits, then an optional point and fraction, so "-12", "+3.5"
        /// and "7." all match and group 1 holds the whole number.
        /// </summary>
        public const string FixedNumberRegex = @"([\-+]?\d+\.?\d*)";

        private readonly ILC2Transport _transport;
        public string ReceivedData { get; private set; }
        public string RetryData { get; private set; }
        /// <summary>
        /// Set by a reply handler on the transport's thread or by the timeout timer; the sending
        /// thread blocks on it, so whichever comes first ends the wait.
        /// </summary>
        private readonly ManualResetEvent _doneEvent = new ManualResetEvent(false);
        private readonly Timer _timer;
        /// <summary>
        /// Once true it stays true until the next retry, so later chunks only look for the
        /// asterisk.
        /// </summary>
        bool _gotExpectedPattern;   // And we've gotten the * after the data we want
        private bool _gotAsterisk;
        private readonly int _timeoutInMS;
        protected int NumberTries = 3;
        public static int DefaultTimeoutMS = 3000;
        private readonly string _expectedPattern;
        /// <summary>
        /// Offset in ReceivedData just past the matched pattern; only an asterisk after this point
        /// counts as the end, so one inside the echo or the data is ignored.
        /// </summary>
        private int _afterExpectedIndex = -1;
        /// <summary>
        /// Derived commands can set this false so a pattern match alone ends the exchange.
        /// </summary>
        protected bool _expectFinalAsterisk = true;
        private bool _justAsterisk;

        /// <summary>
        /// Constructor.  See documentation in CommandBase.
        /// </summary>
        /// <param name="transport">How to send data.</param>
        /// <param name="expectedPattern">Regular expression to recognize a valid response.</param>
        /// <param name="timeoutInMS">Don't wait forever.</param>
        public CommandBase(ILC2Transport transport, string expectedPattern, int timeoutInMS)
        {
            _transport = transport;
            _expectedPattern = expectedPattern;
            _timeoutInMS = timeoutInMS;
            // Created disarmed (due time -1); it is only armed around each send.
            _timer = new Timer(DoneTimer, null, -1, -1);
        }

        /// <summary>
        /// Call this when you command returns data that will include a line which matches the
        /// first line pattern.  NOTE:  The base class/this class assumes there will
        /// also be a final * symbol in the response.
        /// </summary>
        /// <param name="command">What to send to the LC.</param>
        /// <param name="firstLinePattern">Pattern to find in responses.</param>
        /// <returns></returns>
        protected Match SendReceiveAndMatch(string command, string firstLinePattern)
        {
            SendGetMatchAndLine(command, firstLinePattern, out var m);
            return m;
        }

        /// <summary>
        /// Call this when your command returns data that will include a line which matches the
        /// first line puttern.  NOTE:  The base class/this class assumes there will
        /// also be a final * symbol in the response.
        /// </summary>
        /// <param name="command">What to send to the LC.</param>
        /// <param name="firstLinePattern">Pattern to find in the line.</param>
        /// <returns></returns>
        protected string SendReceiveMatchGetLine(string command, string firstLinePattern)
        {
            return SendGetMatchAndLine(command, firstLinePattern, out _);
        }

        private string SendGetMatchAndLine(string command, string firstLinePattern, out Match m)
        {
            m = null;

            // Returns null after all retries fail, which StartParsingResult turns into null lines
            // and the exception below.
            var response = SendAndReceive(command);
            var lines = StartParsingResult(response, firstLinePattern);
            if (lines == null)
            {
                throw new ApplicationException("Error on command '" + command + "'.  LC2 response '" + response + "'");
            }

            // Lines start at the first match of the pattern, so the first line normally matches;
            // the loop still returns the first matching line.
            foreach (var current in lines)
            {
                m = Regex.Match(current, firstLinePattern);
                if (m.Success)
                {
                    return current;
                }
            }

            throw new ApplicationException("Error on command '" + command + "'.  LC2 response '" + response + "'");
        }

        /// <summary>
        /// This is the same as SendWithRetries... except it also handles CR-ending and data-received events.
        /// </summary>
        /// <param name="message">What to send.</param>
        /// <param name="appendCR">Append a CR to the message.</param>
        /// <param name="justAsterisk">Send True for this parameter if the response is just an asterisk.</param>
        /// <returns>What was received.</returns>
        protected string SendAndReceive(string message, bool appendCR = true, bool justAsterisk = false)
        {
            _justAsterisk = justAsterisk;
            if (appendCR)
            {
                message += "\r";
            }
            ReceivedData = "";
            try
            {
                // Removing first keeps the handler from being attached twice if a previous
                // exchange left it subscribed.
                _transport.DataReceivedEvent -= GotData;
                return SendWithRetries(message);
            }
            finally
            {
                // Detached even on exceptions so later data cannot land in ReceivedData of a
                // finished command.
                _transport.DataReceivedEvent -= GotData;
            }
        }

        /// <summary>
        /// Parse response from LC2.  Looks for a line matching the specified pattern.  Once found
        /// it will save that line, and all following lines.
        ///
        /// Returns:
        /// Null if no line was found
        /// All matching and all following lines.
        /// </summary>
        /// <param name="response">Usually what returned from command.</param>
        /// <param name="firstValidLinePattern">First line of valid response.</param>
        /// <returns></returns>
        protected string[] StartParsingResult(string response, string firstValidLinePattern)
        {
            if (response == null)
            {
                return null;
            }
            // Split up the response into lines, and normalize.
            var lines = response.Split('\r');
            var startIndex = -1;
            for (var i = 0; i < lines.Length; i++)
            {
                lines[i] = lines[i].Trim();
                // Only the first matching line sets startIndex; later matches are skipped so the
                // result begins at the earliest one.
                if (startIndex >= 0 || !Regex.Match(lines[i], firstValidLinePattern).Success)
                {
                    continue;
                }
                startIndex = i;
            }

            if (startIndex < 0)
            {
                return null;
            }

            var listResult = new List<string>(lines.Length);
            // Copies the matching line and everything after it; e.g. with 5 lines and a match at
            // index 2 the result holds lines 2, 3 and 4.
            for (var i = 0; startIndex + i < lines.Length; i++)
            {
                listResult.Add(lines[startIndex + i]);
            }

            return listResult.ToArray();
        }

        /// <summary>
        /// Send message, wait for expected response (or timeout).
        /// </summary>
        /// <param name="message">What to send.</param>
        /// <returns>Null, indicating unable to send.  This is a slight problem because
        /// the function might send a PARTIAL response.  For example, this might be
        /// called when you send a command and expect data and an asterisk, but only
        /// get the data.  This function will return null even though you got the
        /// data.  In that circumstance, it's up to you to determine what to do.
        /// If you received data, but not an echo of the character, but got a *, you
        /// likely did not set the right communiction parameters (like NoEcho),
        /// or it's possible the speed you instantiated the object with is not
        /// correct.</returns>
        private string SendWithRetries(string message)
        {
            for (var i = 0; i < NumberTries; i++)
            {
                _transport.DataReceivedEvent -= GotData;
                // Arm the timeout before sending so a device that never answers still releases
                // WaitOne after _timeoutInMS.
                _timer.Change(_timeoutInMS, _timeoutInMS);
                _gotExpectedPattern = false;
                _gotAsterisk = false;
                _doneEvent.Reset();
                // Waking happens before GotData is attached, so the wakeup asterisk is not
                // mistaken for the end of this command's reply.
                _transport.VerifyAwake();
                ReceivedData = "";
                _transport.DataReceivedEvent += GotData;

                _transport.Send(message);

                _doneEvent.WaitOne();
                // Disarm so a late tick cannot set the event during the next retry.
                _timer.Change(-1, -1);

                if (_gotExpectedPattern)
                {
                    // A pattern match without the final asterisk counts as failure unless
                    // _expectFinalAsterisk is false.
                    if (_gotAsterisk || _expectFinalAsterisk == false)
                    {
                        return ReceivedData;
                    }
                }
                Agent.Core.Logging.ApplicationLog.UseGlobalLogger(Agent.Core.Logging.MessageLevel.Debug, Agent.Core.Logging.BlackCommFilter.Source, $"CommandBase SendWithRetries timeout, will retry");
                // Keeps the partial reply of the last failed try for the caller to inspect.
                RetryData = ReceivedData;
                ReceivedData = "";
                // Marking the device asleep forces VerifyAwake to send CRs instead of trusting the
                // last-send time.
                _transport.LC2IsAsleep();
                _transport.VerifyAwake();
            }
            
            return null;
        }

        private void DoneTimer(object state)
        {
            _doneEvent.Set();
        }

        private void GotData(object source, string data)
        {
            if (_justAsterisk)
            {
                GotDataJustAsterisk(source, data);
            }
            else
            {
                GotDataWithPattern(source, data);
            }
        }

        private void GotDataJustAsterisk(object source, string data)
        {
            // In this mode any data counts as the expected reply; only the asterisk decides
            // completion.
            _gotExpectedPattern = true;
            ReceivedData += data;
            _gotAsterisk |= ReceivedData.Contains("*");
            if (_gotAsterisk == false)
            {
                return;
            }
            _doneEvent.Set();
        }

        /// <summary>
        /// GotData 
        /// </summary>
        /// <param name="source"></param>
        /// <param name="data"></param>
        private void GotDataWithPattern(object source, string data)
        {
            ReceivedData += data;
            if (_gotExpectedPattern == false)
            {
                // The pattern is matched against all data so far, since a reply can arrive split
                // across several chunks.
                var m = Regex.Match(ReceivedData, _expectedPattern);
                if (m.Success)
                {
                    _gotExpectedPattern = true;
                    _afterExpectedIndex = m.Index + m.Length;
                }
            }
            // Re-checked on every chunk because the asterisk may arrive in a later chunk than the
            // pattern.
            if (_gotExpectedPattern && _gotAsterisk == false && _afterExpectedIndex < ReceivedData.Length)
            {
                _gotAsterisk = ReceivedData.Substring(_afterExpectedIndex).Contains("*");
            }
            if (_gotExpectedPattern && _gotAsterisk)
            {
                _doneEvent.Set();
            }
        }
    }
}
