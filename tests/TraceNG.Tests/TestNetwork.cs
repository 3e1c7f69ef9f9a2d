using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TraceNG.Tests
{
    /// <summary>
    /// The test network tn (tests/testnet.sh), built once for the test classes of its collection and removed after
    /// them. Their tests run one at a time: one of them changes the path.
    /// </summary>
    public sealed class TestNetwork : IDisposable
    {
        public const string Prefix = "tn";

        public TestNetwork() => Script("up");

        public void Script(string command)
        {
            var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "tests", "testnet.sh")))
                directory = directory.Parent;
            Run("bash", $"{Path.Combine(directory.FullName, "tests", "testnet.sh")} {command} {Prefix}");
        }

        public void Dispose() => Script("down");

        /// <summary>
        /// Runs a program to its end and returns what it wrote to standard output; fails when the program fails.
        /// </summary>
        public static string Run(string command, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(command, arguments)
                   {
                       UseShellExecute = false,
                       RedirectStandardOutput = true,
                       RedirectStandardError = true,
                       WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                   }))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException($"{command} {arguments} failed: {output}{error.Result}");
                return output;
            }
        }
    }

    [CollectionDefinition(nameof(TestNetwork))]
    public class TestNetworkCollection : ICollectionFixture<TestNetwork>
    {
    }
}
