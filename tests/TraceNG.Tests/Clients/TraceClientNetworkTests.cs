using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace TraceNG.Tests.Clients
{
    /// <summary>
    /// Builds the test network (prefix h2) for the class and removes it afterwards.
    /// </summary>
    public sealed class ClientTestNetwork : IDisposable
    {
        public const string Prefix = "h2";

        public ClientTestNetwork() => Run("up");

        public void Dispose() => Run("down");

        public static void Run(string command)
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "tests", "testnet.sh")))
                dir = dir.Parent;
            Process.Start("bash", $"{Path.Combine(dir.FullName, "tests", "testnet.sh")} {command} {Prefix}").WaitForExit();
        }
    }

    /// <summary>
    /// 002's clients traced by ClientRunner in the client namespace, as the program's runner drives them.
    /// </summary>
    public class TraceClientNetworkTests : IClassFixture<ClientTestNetwork>
    {
        private const string Path1 = "hops=198.51.100.1,198.51.101.2,198.51.103.2,203.0.113.10 endpoint=203.0.113.10 ";

        /// <summary>
        /// One run after each action; returns the line ClientRunner prints for each run.
        /// </summary>
        private static List<string> Trace(string scanType, string port, params Action[] beforeRuns)
        {
            var runner = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientRunner.exe");
            var startInfo = new ProcessStartInfo("ip", $"netns exec {ClientTestNetwork.Prefix}-c mono {runner} {scanType} 203.0.113.10 {port}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            var lines = new List<string>();
            using (var process = Process.Start(startInfo))
            {
                foreach (var beforeRun in beforeRuns)
                {
                    beforeRun();
                    process.StandardInput.WriteLine();
                    lines.Add(process.StandardOutput.ReadLine());
                }

                process.StandardInput.Close();
                process.WaitForExit();
            }

            return lines;
        }

        [Fact]
        public void TcpClientTracesTheHopsToAnOpenPort()
        {
            Assert.Equal(Path1 + "estimatedTtl=4 changed=False paths=1", Trace("tcp", "80", () => { })[0]);
        }

        [Fact]
        public void TcpClientReachesTheEndpointOfAClosedPort()
        {
            Assert.StartsWith(Path1, Trace("tcp", "81", () => { })[0]);
        }

        [Fact]
        public void IcmpClientTracesTheSameHops()
        {
            Assert.StartsWith(Path1, Trace("icmp", "0", () => { })[0]);
        }

        [Fact]
        public void TcpClientReportsThePathChangeAndTheNewHop()
        {
            try
            {
                var runs = Trace("tcp", "80", () => { }, () =>
                {
                    ClientTestNetwork.Run("change");
                    // The endpoint answers one ACK probe of a connection per half second.
                    Thread.Sleep(600);
                });

                Assert.Equal(Path1 + "estimatedTtl=4 changed=False paths=1", runs[0]);
                Assert.Equal("hops=198.51.100.1,198.51.102.2,198.51.103.2,203.0.113.10 endpoint=203.0.113.10 estimatedTtl=4 changed=True paths=2", runs[1]);
            }
            finally
            {
                ClientTestNetwork.Run("up");
            }
        }
    }
}
