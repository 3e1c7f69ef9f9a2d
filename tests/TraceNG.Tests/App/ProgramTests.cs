/*
 * Drives the built TraceNG end to end through TraceNgTerminal, one fresh tmux session per test,
 * and judges each behaviour only by what shows on screen, in the Logs folder, in the clipboard, or
 * by the program ending. ShowsPath and ShowsProbeType are the shared screen checks that most tests
 * poll through WaitFor. All tests here share one TestNetwork fixture through the collection. The
 * path-change tests alter its routing through TraceThroughAPathChange and put it back in a finally
 * block, so a later test again sees Path1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace TraceNG.Tests.App
{
    /// <summary>
    /// TraceNG as the README starts it, in the client namespace of the test network: each test types
    /// a command at the prompt or presses a key and reads the screen (the hop of TTL n stands on row n),
    /// the -l log or the clipboard.
    /// </summary>
    [Collection(nameof(TestNetwork))]
    public class ProgramTests
    {
        /// <summary>
        /// Path1 and Path2 differ only at TTL 2, which is how the path-change tests tell the old
        /// route from the new one.
        /// </summary>
        private static readonly string[] Path1 = { "198.51.100.1", "198.51.101.2", "198.51.103.2", "203.0.113.10" };
        private static readonly string[] Path2 = { "198.51.100.1", "198.51.102.2", "198.51.103.2", "203.0.113.10" };
        private static readonly string[] IpV6Path1 = { "2001:db8:100::1", "2001:db8:101::2", "2001:db8:103::2", "2001:db8:113::10" };
        /// <summary>
        /// Shared by the whole collection, so a route change made by one test stays until it is
        /// restored.
        /// </summary>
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

        /// <summary>
        /// probeType goes into the pattern unescaped, so it must be plain text such as TCP or ICMP.
        /// </summary>
        private static bool ShowsProbeType(string screen, string probeType) => Regex.IsMatch(screen, $@"Probe Type\|\s*{probeType}");

        [Fact]
        public void TcpTraceDrawsTheFourHopsAndTheEndpoint()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("target.test -r 3");
                var screen = terminal.WaitFor(s => ShowsPath(s, Path1));
                Assert.Contains("target.test:80", screen.Split('\n')[4]);
                Assert.True(ShowsProbeType(screen, "TCP"), screen);
            }
        }

        [Fact]
        public void TcpTraceToAClosedPortReachesTheEndpointThroughItsReset()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("target.test -p 81 -r 2");
                // With port 81 the endpoint row must still appear, named with that port.
                terminal.WaitFor(s => ShowsPath(s, Path1) && s.Split('\n')[4].Contains("target.test:81"));
            }
        }

        [Fact]
        public void IcmpScanTracesWithEchoRequests()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("target.test -s icmp -r 3");
                var screen = terminal.WaitFor(s => ShowsPath(s, Path1));
                Assert.True(ShowsProbeType(screen, "ICMP"), screen);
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
        public void RunsCountEndsAfterTwoRunsAndReturnsToThePrompt()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("target.test -r 2");
                terminal.WaitFor(s => s.Contains("Run 2 completed"));
                // Gives a third run time to start, so its absence shows the -r 2 limit held.
                Thread.Sleep(2000);
                Assert.DoesNotContain("Run 3", terminal.Screen());
                // Only a prompt that takes commands again answers --help with the usage text.
                terminal.Command("--help");
                terminal.WaitFor(s => s.Contains("Usage:  traceng"));
            }
        }

        [Fact]
        public void AnUnknownOptionStartsNoTraceAndShowsTheUsageAgain()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("-x target.test");
                // The pattern needs the echoed command, then the usage, then the prompt at the
                // very end of the screen, so the program is back waiting for input.
                var screen = terminal.WaitFor(s => Regex.IsMatch(s, @"-x target\.test\n[\s\S]*Usage:  traceng[\s\S]*Enter command to continue \(q to quit\):\s*$"));
                // The table header was never drawn, so no trace was started.
                Assert.DoesNotContain("Hop|IP", screen);
            }
        }

        [Theory]
        [InlineData("nosuch.test", "Unable to resolve IPv4 nosuch.test")]
        [InlineData("v4only.test -i IPv6", "Unable to resolve IPv6 v4only.test")]
        public void ANameWithoutAnAddressOfTheIpVersionShowsTheResolveError(string command, string error)
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command(command);
                terminal.WaitFor(s => s.Contains(error));
            }
        }

        [Theory]
        [InlineData("target.test -r 1 -l", null)]
        [InlineData("target.test", "l")]
        public void TheOptionOrTheKeyLWritesTheTraceToTheResultsLog(string command, string key)
        {
            // Log files left by earlier runs are noted first, so the new log is found as the one
            // file not among them.
            var before = Directory.Exists(TraceNgTerminal.LogDirectory) ? Directory.GetFiles(TraceNgTerminal.LogDirectory) : new string[0];
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command(command);
                if (key != null)
                {
                    terminal.WaitFor(s => ShowsPath(s, Path1));
                    terminal.Keys(key);
                }

                string log = null;
                // Besides testing, the condition stores the new file's path in log.
                terminal.WaitFor(s => Directory.Exists(TraceNgTerminal.LogDirectory)
                                      && (log = Directory.GetFiles(TraceNgTerminal.LogDirectory).Except(before).FirstOrDefault()) != null);
                // Lets the program finish writing the file before it is read.
                Thread.Sleep(1000);
                var text = File.ReadAllText(log);
                Assert.Contains($"Used configuration: {command}", text);
                // Lines up to and including the "Hop|IP" header are dropped and a leading newline
                // is added, so row 0 is empty and the hop of TTL n again sits on row n, as
                // ShowsPath expects.
                Assert.True(ShowsPath("\n" + string.Join("\n", text.Split('\n').SkipWhile(l => !l.StartsWith("Hop|IP")).Skip(1)), Path1), text);
                File.Delete(log);
            }
        }

        [Fact]
        public void KeySSwitchesTheProbeTypeToIcmpAndTracingGoesOn()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("target.test");
                // Waiting for the third TCP run makes sure the switch happens while a trace is
                // under way.
                terminal.WaitFor(s => ShowsProbeType(s, "TCP") && s.Contains("Run 3 completed"));
                terminal.Keys("s");
                // ICMP shown with "Run 2 completed" means tracing carried on under the new probe
                // type.
                terminal.WaitFor(s => ShowsProbeType(s, "ICMP") && s.Contains("Run 2 completed") && ShowsPath(s, Path1));
            }
        }

        [Fact]
        public void KeyDHidesTheDomainNameColumn()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("target.test");
                terminal.WaitFor(s => ShowsPath(s, Path1) && s.Contains("Domain Name") && s.Contains("target.test:80"));
                terminal.Keys("d");
                // The endpoint's name and port go with the column, and the command bar then offers
                // to turn DNS back on.
                terminal.WaitFor(s => ShowsPath(s, Path1) && !s.Contains("Domain Name") && !s.Contains("target.test:80")
                                      && s.Contains("[d] Enable Dns"));
            }
        }

        [Fact]
        public void KeyCCopiesTheHopRowsToTheClipboard()
        {
            const string display = ":97";
            // A separate X server on display :97 gives the Mono clipboard a place to live, with no
            // TCP listener opened.
            using (var xvfb = Process.Start("Xvfb", display + " -nolisten tcp"))
            {
                try
                {
                    // Waits at most 10 seconds, 100 tries of 100 ms, for the server's socket file.
                    for (var waited = 0; waited < 100 && !File.Exists("/tmp/.X11-unix/X97"); waited++)
                        Thread.Sleep(100);
                    var answer = Path.GetTempFileName();
                    // The program runs inside ClipboardHost, which reads the clipboard back into
                    // the answer file on request.
                    using (var terminal = new TraceNgTerminal("ClipboardHost.exe " + answer, "DISPLAY=" + display))
                    {
                        terminal.Command("target.test");
                        // StartsWith makes sure the table sits on the first line, not merely
                        // somewhere on screen.
                        terminal.WaitFor(s => s.StartsWith("Hop|IP") && ShowsPath(s, Path1));
                        terminal.Keys("c");
                        // Gives the copy time to finish before the clipboard is read.
                        Thread.Sleep(1000);
                        File.WriteAllText(answer + ".request", "");
                        // The host deletes the request once it has written the answer, so its
                        // disappearance means the file is ready. WaitFor serves here only as a
                        // timer and exit check.
                        terminal.WaitFor(s => !File.Exists(answer + ".request"));
                        // Line endings are turned into \n so ShowsPath can split the copied rows.
                        Assert.True(ShowsPath(File.ReadAllText(answer).Replace("\r\n", "\n"), Path1), File.ReadAllText(answer));
                    }

                    File.Delete(answer);
                }
                finally
                {
                    // Runs even when the test fails, so no X server is left behind.
                    xvfb.Kill();
                }
            }
        }

        [Fact]
        public void KeyQQuits()
        {
            using (var terminal = new TraceNgTerminal())
            {
                terminal.Command("target.test");
                terminal.WaitFor(s => ShowsPath(s, Path1) && s.Contains("Commands     | [q] Quit | [c] Copy | [s] Switch Probe Type |"));
                terminal.Keys("q");
                // The program must end within 10 seconds of the key.
                terminal.WaitForExit(10);
            }
        }

        /// <summary>
        /// Traces with the command until the first path shows, moves hop 2 to r3, runs the test's checks on the
        /// terminal, and restores the path.
        /// </summary>
        private void TraceThroughAPathChange(string command, Action<TraceNgTerminal> afterChange)
        {
            using (var terminal = new TraceNgTerminal())
            {
                try
                {
                    terminal.Command(command);
                    terminal.WaitFor(s => ShowsPath(s, Path1));
                    // Runs only once Path1 has been seen, so the change happens during a trace
                    // already under way.
                    network.Script("change");
                    afterChange(terminal);
                }
                finally
                {
                    // Restores the route even when a check throws, keeping the shared network on
                    // Path1 for later tests.
                    network.Script("up");
                }
            }
        }

        [Fact]
        public void PathChangeUnderNotifyShowsTheIssueAndWaitsForEnter()
        {
            TraceThroughAPathChange("target.test -a Notify", terminal =>
            {
                terminal.WaitFor(s => s.Contains("Path changed - Hit [Enter] to continue probing on a new path."));
                // The notice still showing after 3 seconds shows the trace is held, not just
                // flashing a warning.
                Thread.Sleep(3000);
                Assert.Contains("Path changed - Hit [Enter]", terminal.Screen());
                // An empty command presses Enter alone.
                terminal.Command("");
                terminal.WaitFor(s => ShowsPath(s, Path2) && !s.Contains("Path changed - Hit [Enter]"));
            });
        }

        [Fact]
        public void PathChangeUnderWarnGoesOnTracingTheNewPath()
        {
            // Under Warn no key is pressed. The new path must show as the second of two while runs
            // keep completing.
            TraceThroughAPathChange("target.test -a Warn", terminal =>
                terminal.WaitFor(s => ShowsPath(s, Path2) && s.Contains("Viewing path 2 of 2") && Regex.IsMatch(s, @"Run [2-9] completed")));
        }

        [Fact]
        public void PathChangeUnderTerminateEndsTheProgram()
        {
            // WaitForExit throws a TimeoutException if the program is still running after 60
            // seconds.
            TraceThroughAPathChange("target.test -a Terminate", terminal => terminal.WaitForExit());
        }

        [Fact]
        public void TestFileTracesEachNameThatResolvesShowsTheOthersErrorAndEnds()
        {
            using (var terminal = new TraceNgTerminal())
            {
                // The file lives in the test's own Home, which Dispose deletes.
                var file = Path.Combine(terminal.Home, "names.txt");
                File.WriteAllLines(file, new[] { "target.test", "nosuch.test" });
                terminal.Command("TEST " + file);
                terminal.WaitFor(s => ShowsPath(s, Path1) && s.Contains("www.target.test:80"));
                terminal.WaitFor(s => s.Contains("Unable to resolve IPv4 www.nosuch.test"));
                // After the last name the program ends by itself, without a q.
                terminal.WaitForExit();
            }
        }
    }
}
