using System;
using System.IO;
using System.Threading;

namespace TraceNG.Tests.App
{
    /// <summary>
    /// The built program, run as the README starts it: in a 140x45 tmux terminal inside the client
    /// namespace, with registries of the test's own (HOME and MONO_REGISTRY_PATH) where the licence
    /// agreement was accepted; the program's first start there runs the installer stand-ins itself.
    /// The terminal keeps the program's last screen after it has ended.
    /// </summary>
    public sealed class TraceNgTerminal : IDisposable
    {
        private const string Socket = "tn-tests";
        private readonly string session = "traceng-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <param name="program">TraceNG.exe, or a host of the test's that runs it.</param>
        /// <param name="environment">More variables for the program, e.g. DISPLAY=:97.</param>
        public TraceNgTerminal(string program = "TraceNG.exe", string environment = "")
        {
            Home = Path.Combine(Path.GetTempPath(), session);
            var eulaKey = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "valtemex", "freetools", "traceng");
            Directory.CreateDirectory(eulaKey);
            File.WriteAllText(Path.Combine(eulaKey, "values.xml"), "<values><value name=\"eula\" type=\"string\">True</value></values>");
            Tmux($"new-session -d -s {session} -x 140 -y 45 -c {AppDomain.CurrentDomain.BaseDirectory} " +
                 $"'env HOME={Home} MONO_REGISTRY_PATH={Home}/machine MONO_IOMAP=all {environment} ip netns exec {TestNetwork.Prefix}-c mono {program}' " +
                 $"; set-option -t {session} remain-on-exit on");
            WaitFor(screen => screen.Contains("Enter command to continue (q to quit):"));
        }

        /// <summary>
        /// The program's HOME, a folder of the test's own.
        /// </summary>
        public string Home { get; }

        public static string LogDirectory => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

        public string Screen() => Tmux($"capture-pane -p -t {session}");

        public bool Exited => Tmux($"display-message -p -t {session} '#{{pane_dead}}'").Trim() == "1";

        /// <summary>
        /// Types a line at the prompt and presses Enter.
        /// </summary>
        public void Command(string line)
        {
            Keys(line);
            Tmux($"send-keys -t {session} Enter");
        }

        public void Keys(string keys) => Tmux($"send-keys -t {session} -l -- '{keys}'");

        /// <summary>
        /// Waits until the screen meets the condition and returns it; fails when the program ends first.
        /// </summary>
        public string WaitFor(Func<string, bool> condition, int seconds = 60)
        {
            var screen = string.Empty;
            for (var waited = 0; waited < seconds * 4; waited++)
            {
                var exited = Exited;
                if (condition(screen = Screen()))
                    return screen;
                if (exited)
                    throw new InvalidOperationException("The program ended before the screen showed what was awaited:\n" + screen);
                Thread.Sleep(250);
            }
            throw new TimeoutException("The screen never showed what was awaited:\n" + screen);
        }

        public void WaitForExit(int seconds = 60)
        {
            for (var waited = 0; waited < seconds * 4 && !Exited; waited++)
                Thread.Sleep(250);
            if (!Exited)
                throw new TimeoutException("The program did not end:\n" + Screen());
        }

        private static string Tmux(string arguments) => TestNetwork.Run("tmux", $"-L {Socket} {arguments}");

        public void Dispose()
        {
            Tmux($"kill-session -t {session}");
            Directory.Delete(Home, true);
        }
    }
}
