using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace TraceNG.Tests.App
{
    /// <summary>
    /// TraceNG as the README starts it, in the client namespace of the test network: each test types
    /// a command at the prompt and reads the screen (the hop of TTL n stands on row n) or the -l log.
    /// </summary>
    public class ProgramTests : IClassFixture<TestNetwork>
    {
        private static readonly string[] Path1 = { "198.51.100.1", "198.51.101.2", "198.51.103.2", "203.0.113.10" };
        private static readonly string[] IpV6Path1 = { "2001:db8:100::1", "2001:db8:101::2", "2001:db8:103::2", "2001:db8:113::10" };
        private readonly TestNetwork network;

        public ProgramTests(TestNetwork network)
        {
            this.network = network;
        }

        /// <summary>
        /// Every hop of the path on its TTL's row, with its loss and latency.
        /// </summary>
        private static bool ShowsPath(string screen, params string[] path)
        {
            var rows = screen.Split('\n');
            return rows.Length > path.Length && path.Select((address, i) =>
                Regex.IsMatch(rows[i + 1], $@"^{i + 1}\s*\|{Regex.Escape(address)}\s*\|.*\|\s*\d+\.\d\|\s*\d+\.\d\|")).All(x => x);
        }

        [Fact]
        public void TcpTraceDrawsTheFourHopsAndTheEndpoint()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("target.test -r 3");
                var screen = terminal.WaitFor(s => ShowsPath(s, Path1));
                Assert.Contains("target.test:80", screen.Split('\n')[4]);
                Assert.Matches(@"Probe Type\|\s*TCP", screen);
            }
        }

        [Fact]
        public void IcmpScanTracesWithEchoRequests()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("target.test -s icmp -r 3");
                var screen = terminal.WaitFor(s => ShowsPath(s, Path1));
                Assert.Matches(@"Probe Type\|\s*ICMP", screen);
            }
        }

        [Fact]
        public void RunsCountEndsAfterTwoRunsAndReturnsToThePrompt()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("target.test -r 2");
                terminal.WaitFor(s => s.Contains("Run 2 completed"));
                Thread.Sleep(2000);
                Assert.DoesNotContain("Run 3", terminal.Screen());
                terminal.Command("--help");
                terminal.WaitFor(s => s.Contains("Usage:  traceng"));
                Assert.False(terminal.Exited);
            }
        }

        [Fact]
        public void UnresolvableNameShowsTheResolveError()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("nosuch.test");
                terminal.WaitFor(s => s.Contains("Unable to resolve IPv4 nosuch.test"));
            }
        }

        [Fact]
        public void LoggingWritesTheTraceToTheResultsLog()
        {
            var before = Directory.Exists(TraceNgTerminal.LogDirectory) ? Directory.GetFiles(TraceNgTerminal.LogDirectory) : new string[0];
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("target.test -r 1 -l");
                string log = null;
                terminal.WaitFor(s => Directory.Exists(TraceNgTerminal.LogDirectory)
                                      && (log = Directory.GetFiles(TraceNgTerminal.LogDirectory).Except(before).FirstOrDefault()) != null);
                Thread.Sleep(1000);
                var text = File.ReadAllText(log);
                Assert.Contains("Used configuration: target.test -r 1 -l", text);
                Assert.True(ShowsPath("\n" + string.Join("\n", text.Split('\n').SkipWhile(l => !l.StartsWith("Hop|IP")).Skip(1)), Path1), text);
                File.Delete(log);
            }
        }

        [Fact]
        public void PathChangeUnderNotifyShowsTheIssueAndWaitsForEnter()
        {
            using (var terminal = new TraceNgTerminal())
            {
                try
                {
                    terminal.Command("target.test -a Notify");
                    terminal.WaitFor(s => ShowsPath(s, Path1));
                    network.Script("change");
                    terminal.WaitFor(s => s.Contains("Path changed - Hit [Enter] to continue probing on a new path."));
                    Thread.Sleep(3000);
                    Assert.Contains("Path changed - Hit [Enter]", terminal.Screen());
                    terminal.Command("");
                    terminal.WaitFor(s => ShowsPath(s, "198.51.100.1", "198.51.102.2", "198.51.103.2", "203.0.113.10")
                                          && !s.Contains("Path changed - Hit [Enter]"));
                }
                finally
                {
                    network.Script("up");
                }
            }
        }

        [Fact]
        public void QQuits()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("target.test");
                terminal.WaitFor(s => ShowsPath(s, Path1));
                terminal.Keys("q");
                terminal.WaitFor(s => false, 10);
                Assert.True(terminal.Exited);
            }
        }

        [Fact]
        public void IpV6TraceDrawsTheIpV6HopsAndTheEndpoint()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("target.test -i IPv6 -r 2");
                var screen = terminal.WaitFor(s => ShowsPath(s, IpV6Path1));
                Assert.Contains("target.test:80", screen.Split('\n')[4]);
            }
        }

        [Fact]
        public void IpV6ForANameWithOnlyAnIpV4AddressShowsTheResolveError()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("v4only.test -i IPv6");
                terminal.WaitFor(s => s.Contains("Unable to resolve IPv6 v4only.test"));
            }
        }
    }
}
