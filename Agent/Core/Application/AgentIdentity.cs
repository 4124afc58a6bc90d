using System;
using System.IO;

namespace Agent.Core.Application
{
    /// <summary>
    /// The agent's identity, kept in the file agent.id of its data directory.
    /// </summary>
    public class AgentIdentity : IAgentIdentity
    {
        private const string IdFileName = "agent.id";

        public string ID { get; private set; }

        public string PathToAgentDataDirectory { get; private set; }

        /// <summary>
        /// The data directory of the identity loaded last.
        /// </summary>
        public static string LoadedAgentDataDirectory { get; private set; }

        /// <summary>
        /// Reads the id from agent.id in the directory; a new agent gets the directory and a new
        /// id, written there.
        /// </summary>
        public static IAgentIdentity Load(string agentDataDirectory)
        {
            Directory.CreateDirectory(agentDataDirectory);
            var idFile = Path.Combine(agentDataDirectory, IdFileName);
            var id = File.Exists(idFile) ? File.ReadAllText(idFile).Trim() : string.Empty;
            if (id.Length == 0)
            {
                id = Guid.NewGuid().ToString();
                File.WriteAllText(idFile, id);
            }

            LoadedAgentDataDirectory = agentDataDirectory;
            return new AgentIdentity { ID = id, PathToAgentDataDirectory = agentDataDirectory };
        }
    }
}
