using System;

namespace GK_LC_Lib.SimplifiedComm
{
    /// <summary>
    /// This resets memory, needs to have a confirmation sent to it
    /// </summary>
    public class CmdResetMemory : CommandBase
    {
        // what gets matched
        private const string firstLinePattern = @"Are you sure(Y/N)?";

       /// <summary>
       /// Step one of two: "R" only asks for confirmation. CmdResetMemoryConfirm must follow to clear the
       /// memory.
       /// </summary>
       public CmdResetMemory(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS/2)
        {
            // The prompt waits for an answer and so has no final asterisk.
            _expectFinalAsterisk = false;
        }

        public void SendAndReceive()
        {
            SendReceiveMatchGetLine("R", firstLinePattern);
        }
    }

    /// <summary>
    /// Step two: sends "Y" to confirm after CmdResetMemory.
    /// </summary>
    public class CmdResetMemoryConfirm : CommandBase
    {
        private const string firstLinePattern = @"Memory cleared";

        public CmdResetMemoryConfirm(ILC2Transport transport) : base(transport, firstLinePattern, DefaultTimeoutMS + 1000)
        {
        }

        public void SendAndReceive()
        {
            SendReceiveMatchGetLine("Y", firstLinePattern);
        }
    }
}
