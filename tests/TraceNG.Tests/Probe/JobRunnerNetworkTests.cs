using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TraceNG.Tests.Probe
{
    /// <summary>
    /// Builds the test network (prefix h3) for the class and removes it afterwards.
    /// </summary>
    public sealed class TestNetwork : IDisposable
    {
        public const string Prefix = "h3";

        private static readonly string Script = FindScript();

        public TestNetwork()
        {
            Run("bash", $"{Script} up {Prefix}");
        }

        public void Dispose()
        {
            Run("bash", $"{Script} down {Prefix}");
        }

        /// <summary>Runs a program and returns what it wrote to standard output and error.</summary>
        public static string Run(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }

        private static string FindScript()
        {
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var script = Path.Combine(dir.FullName, "tests", "testnet.sh");
                if (File.Exists(script))
                {
                    return script;
                }
            }

            throw new FileNotFoundException("tests/testnet.sh");
        }
    }

    /// <summary>
    /// JobRunner.RunJob through the example program, run in the client namespace of the test network.
    /// </summary>
    public class JobRunnerNetworkTests : IClassFixture<TestNetwork>
    {
        private static string RunExample(string endpoint, string port)
        {
            var example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JobRunnerExample.exe");
            return TestNetwork.Run("ip", $"netns exec {TestNetwork.Prefix}-c mono {example} {endpoint} {port}");
        }

        [Fact]
        public void RunJobTracesThePathToAnOpenPort()
        {
            var output = RunExample("target.test", "80");

            Assert.Contains("Job status: Succeeded", output);
            Assert.Contains("reached: True, port closed: False", output);
            Assert.Matches(@"1  198\.51\.100\.1 [^\n]*\n\s*2  198\.51\.101\.2 [^\n]*\n\s*3  198\.51\.103\.2 [^\n]*\n\s*4  203\.0\.113\.10 ", output);
        }

        [Fact]
        public void RunJobReportsAClosedPort()
        {
            var output = RunExample("target.test", "81");

            Assert.Contains("Job status: Succeeded", output);
            Assert.Contains("reached: True, port closed: True", output);
            Assert.Matches(@"3  198\.51\.103\.2 [^\n]*\n\s*4  203\.0\.113\.10 ", output);
        }
    }
}
