/*
 * Runs the JobRunnerExample program under mono in the client namespace of the shared TestNetwork.
 * It checks the printed job status, the reach and port flags, and the hop list.
 */
using System;
using System.IO;
using Xunit;

namespace TraceNG.Tests.Probe
{
    /// <summary>
    /// JobRunner.RunJob through the example program, run in the client namespace of the test network.
    /// </summary>
    [Collection(nameof(TestNetwork))]
    public class JobRunnerNetworkTests
    {
        private static string RunExample(string endpoint, string port)
        {
            var example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JobRunnerExample.exe");
            // The client namespace is named by the fixture's Prefix plus "-c"; the returned text
            // is the program's output.
            return TestNetwork.Run("ip", $"netns exec {TestNetwork.Prefix}-c mono {example} {endpoint} {port}");
        }

        [Fact]
        public void RunJobTracesThePathToAnOpenPort()
        {
            var output = RunExample("target.test", "80");

            Assert.Contains("Job status: Succeeded", output);
            Assert.Contains("reached: True, port closed: False", output);
            // Four hops must appear in order, one per line, the fourth being the target.
            Assert.Matches(@"1  198\.51\.100\.1 [^\n]*\n\s*2  198\.51\.101\.2 [^\n]*\n\s*3  198\.51\.103\.2 [^\n]*\n\s*4  203\.0\.113\.10 ", output);
        }

        [Fact]
        public void RunJobReportsAClosedPort()
        {
            var output = RunExample("target.test", "81");

            Assert.Contains("Job status: Succeeded", output);
            Assert.Contains("reached: True, port closed: True", output);
            // With the port closed, the trace still reaches the target as hop 4.
            Assert.Matches(@"3  198\.51\.103\.2 [^\n]*\n\s*4  203\.0\.113\.10 ", output);
        }
    }
}
