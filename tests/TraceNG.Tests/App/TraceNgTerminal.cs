using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace TraceNG.Tests.App
{
    /// <summary>
    /// The test network h8 (tests/testnet.sh), built for the tests of a class and removed after them.
    /// </summary>
    public sealed class TestNetwork : IDisposable
    {
        public const string Prefix = "h8";

        public TestNetwork() => Script("up");

        public void Script(string command)
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "tests", "testnet.sh")))
                directory = directory.Parent;
            TraceNgTerminal.Run("bash", $"{Path.Combine(directory.FullName, "tests", "testnet.sh")} {command} {Prefix}");
        }

        public void Dispose() => Script("down");
    }

    /// <summary>
    /// The built program, run as the README starts it: in a 140x45 tmux terminal inside the client
    /// namespace, with registries of the test's own (HOME and MONO_REGISTRY_PATH) where the licence
    /// agreement was accepted; the program's first start there runs the installer stand-ins itself.
    /// </summary>
    public sealed class TraceNgTerminal : IDisposable
    {
        private const string Socket = "h8-tests";
        private readonly string session = "traceng-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string home;

        public TraceNgTerminal()
        {
            home = Path.Combine(Path.GetTempPath(), session);
            var eulaKey = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "valtemex", "freetools", "traceng");
            Directory.CreateDirectory(eulaKey);
            File.WriteAllText(Path.Combine(eulaKey, "values.xml"), "<values><value name=\"eula\" type=\"string\">True</value></values>");
            var environment = $"HOME={home} MONO_REGISTRY_PATH={home}/machine MONO_IOMAP=all";
            Run("tmux", $"-L {Socket} new-session -d -s {session} -x 140 -y 45 -c {AppDomain.CurrentDomain.BaseDirectory} " +
                        $"'env {environment} ip netns exec {TestNetwork.Prefix}-c mono TraceNG.exe'");
            WaitFor(screen => screen.Contains("Enter command to continue (q to quit):"));
        }

        public static string LogDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

        /// <summary>
        /// Empty once the program has ended and taken the tmux session with it.
        /// </summary>
        public string Screen() => Process("tmux", $"-L {Socket} capture-pane -p -t {session}").StandardOutput.ReadToEnd();

        public bool Exited => Process("tmux", $"-L {Socket} has-session -t {session}").ExitCode != 0;

        /// <summary>
        /// Types a line at the prompt and presses Enter.
        /// </summary>
        public void Command(string line)
        {
            Keys(line);
            Run("tmux", $"-L {Socket} send-keys -t {session} Enter");
        }

        public void Keys(string keys) => Run("tmux", $"-L {Socket} send-keys -t {session} -l -- '{keys}'");

        public string WaitFor(Func<string, bool> condition, int seconds = 60)
        {
            var screen = string.Empty;
            for (var waited = 0; waited < seconds * 4; waited++)
            {
                if (Exited || condition(screen = Screen()))
                    return screen;
                Thread.Sleep(250);
            }
            throw new TimeoutException("The screen never showed what was awaited:\n" + screen);
        }

        public static string Run(string command, string arguments)
        {
            var process = Process(command, arguments);
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"{command} {arguments} failed: {process.StandardError.ReadToEnd()}");
            return process.StandardOutput.ReadToEnd();
        }

        private static Process Process(string command, string arguments)
        {
            var process = System.Diagnostics.Process.Start(new ProcessStartInfo(command, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            process.WaitForExit();
            return process;
        }

        public void Dispose()
        {
            if (!Exited)
                Process("tmux", $"-L {Socket} kill-session -t {session}");
            Directory.Delete(home, true);
        }
    }
}
