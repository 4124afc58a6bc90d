namespace Agent.Core.Application
{
    /// <summary>
    /// Who this agent is: its id names the database files (agent_&lt;ID&gt;.&lt;kind&gt;) kept in its
    /// data directory.
    /// </summary>
    public interface IAgentIdentity
    {
        string ID { get; }

        string PathToAgentDataDirectory { get; }
    }
}
