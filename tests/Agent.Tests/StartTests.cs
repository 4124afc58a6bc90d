/*
 * Starts the built agent as a service in a separate process and checks over HTTP that it comes up,
 * serves its web client and an empty project list. It then stops the agent with SIGTERM and checks
 * that the agent left its database and log files in the data directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Agent.Core.HttpApi;
using Xunit;

namespace Agent.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Starts Agent.exe as the README does, under mono-service, with its data directory
        /// (CommonApplicationData/Caltetix, /usr/share/Caltetix on Mono) bound to a temporary one
        /// in a mount namespace of its own; then stops it with SIGTERM.
        /// </summary>
        [Fact]
        public void AgentStartsServesItsWebClientAndStops()
        {
            var data = Path.Combine(Path.GetTempPath(), "agent-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Agent.exe");
            // Inside bash -c, $0 is the data directory and $1 the executable, both quoted so that
            // paths with spaces survive. unshare and exec run in place of their callers, so the
            // process id returned by Process.Start ends up being mono-service's own.
            var start = new ProcessStartInfo("unshare", "-m bash -c 'mkdir -p /usr/share/Caltetix && mount --bind \"$0\" /usr/share/Caltetix && exec mono-service --no-daemon -l:\"$0/agent.lock\" \"$1\"' " +
                                                        $"\"{data}\" \"{exe}\"") { UseShellExecute = false };
            using (var agent = Process.Start(start))
            using (var client = new HttpClient { BaseAddress = new Uri(HttpApiService.HttpApiAddress) })
            {
                try
                {
                    string page = null;
                    // Up to 120 attempts with a 500 ms pause after each failure, about one minute
                    // in all; the loop stops early if the process exits.
                    for (int i = 0; i < 120 && page == null && !agent.HasExited; i++)
                    {
                        try { page = client.GetStringAsync("").Result; }
                        catch (AggregateException) { Thread.Sleep(500); }
                    }
                    Assert.Contains("app.js", page);
                    Assert.Equal("[]", client.GetStringAsync("api/geonet/projects").Result);
                }
                finally
                {
                    // The test fails if the service has not exited within 60 seconds of SIGTERM.
                    Process.Start("kill", "-TERM " + agent.Id).WaitForExit();
                    Assert.True(agent.WaitForExit(60000));
                }
            }
            // The agent writes its files to a GeoNet Agent subdirectory, one file named agent_ for
            // each kind.
            var files = Directory.GetFiles(Path.Combine(data, "GeoNet Agent")).Select(Path.GetFileName).ToArray();
            foreach (var kind in new[] { ".sensors", ".geonet", ".settings", ".alerts", ".log" })
                Assert.Contains(files, f => f.StartsWith("agent_") && f.EndsWith(kind));
            Directory.Delete(data, true);
        }
    }
}
