// Example: the caller's part of 003's job engine. It runs JobRunner.RunJob for the endpoint and port given on the
// command line and prints the path results and the test result that the job hands to its update service.
// Run it as root (it captures and sends raw frames), e.g. inside the test network's client namespace:
//   ip netns exec h3-c mono examples/JobRunnerExample/bin/Debug/net48/JobRunnerExample.exe 203.0.113.10 80
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ValteMex.NetPath.Agent.Probe.Traceroute;
using ValteMex.NetPath.Probe.Contract.Models;

namespace JobRunnerExample
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2 || !ushort.TryParse(args[1], out var port))
            {
                Console.Error.WriteLine("usage: JobRunnerExample.exe ENDPOINT PORT");
                return 2;
            }

            var timeout = TimeSpan.FromSeconds(60);
            var jobSettings = new JobSettings(args[0], port, ProtocolType.Tcp, timeout);
            var status = new JobRunner().RunJob(jobSettings, new PrintingResultsUpdateService(), timeout, CancellationToken.None);
            Console.WriteLine("Job status: " + status);
            return status == JobStatus.Succeeded ? 0 : 1;
        }
    }

    /// <summary>
    /// Prints each path (one line, its hops by TTL) and the test result.
    /// </summary>
    internal class PrintingResultsUpdateService : IJobResultsUpdateService
    {
        private readonly object consoleLock = new object();

        public Task<bool> UpdatePathResultsAsync(List<IPathResult> paths, CancellationToken cancellationToken)
        {
            lock (consoleLock)
            {
                foreach (var path in paths)
                {
                    Console.WriteLine($"Path to {path.Target} ({path.EndpointIp}) port {path.DestinationPort}, reached: {path.EndpointReached}, port closed: {path.PortClosed}");
                    foreach (var hop in path.Hops)
                    {
                        Console.WriteLine($"  {hop.Ttl,2}  {hop.IpAddr ?? "*",-15}  {hop.ResponseTime?.ToString() ?? "-",5} ms  {hop.SentPackets - hop.LostPackets}/{hop.SentPackets} answered  {hop.Fqdn}");
                    }
                }
            }

            return Task.FromResult(true);
        }

        public Task<bool> UpdateTestResultAsync(IJobRunResult result)
        {
            var test = result.TestResult;
            lock (consoleLock)
            {
                Console.WriteLine(test == null
                    ? "Test result: none"
                    : $"Test result: {test.Target}:{test.Port}, completion ratio {test.CompletionRatio}%, unique paths {test.UniquePathCount}, unique edges {test.UniqueEdgeCount}, connection based: {test.ConnectionBased}");
            }

            return Task.FromResult(true);
        }
    }
}
