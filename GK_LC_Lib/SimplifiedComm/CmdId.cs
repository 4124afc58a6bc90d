namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// Set the LC2 Id. LC2 Id's are strings 
    /// </summary>
    public class CmdId : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"Datalogger ID:(.*)";

        /// <summary>
        /// Null when the reply carries nothing after "Datalogger ID:".
        /// </summary>
        public string Id { get; private set; }

        public CmdId(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS)
        {
        }

        /// <summary>
        /// sets the id of the controller and then read the values back out
        /// </summary>
        /// <param name="newId"></param>
        public void SendAndReceive(string newId = "")
        {
            // With the default empty string this just reads the ID. Otherwise it sends "ID"
            // followed by the new value.
            var match = SendReceiveAndMatch("ID" + newId, firstLinePattern);

            // Any spaces after the colon stay in the captured value.
            Id = string.IsNullOrEmpty(match.Groups[1].Value) ? null : match.Groups[1].Value;
        }
    }
}
