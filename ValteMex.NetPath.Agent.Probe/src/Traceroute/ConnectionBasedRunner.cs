/*
 * Runs a TCP connection-based traceroute. It opens a real TCP connection to the job's endpoint and
 * captures the endpoint's SYN/ACK. It then sends TTL-limited probes that reuse that connection's
 * port and sequence numbers. Failed attempts are retried a configured number of times; if none
 * succeeds, the endpoint may be cached as unsuitable and the job is rerun by the standard runner.
 * The behaveAsBase flag, set only for that fallback, makes RunTestAsync hand per-hop tests to the
 * base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PcapDotNet.Packets.Transport;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Agent.Probe.Traceroute.Packet;
using ValteMex.NetPath.Agent.Probe.Traceroute.Sender;
using ValteMex.NetPath.Agent.Probe.Traceroute.Util;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Shared.Util;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Agent.Probe.Traceroute
{
    internal class ConnectionBasedRunner : StandardRunner
    {
        /// <summary>
        /// Extra attempts after the first one; with a value of 2 the connection is tried at most
        /// three times.
        /// </summary>
        private readonly int retryCount = Settings.Instance.ConnectionBasedConnectionRetries;
        /// <summary>
        /// Milliseconds waited between attempts, as Task.Delay takes an int in milliseconds.
        /// </summary>
        private readonly int retryDelay = Settings.Instance.ConnectionBasedConnectionRetriesDelay;
        private static readonly Log Logger = new Log();

        //indicator if ConnectionBasedRunner probing fails
        private bool behaveAsBase;

        public ConnectionBasedRunner(IJobResultsUpdateService jobResultsUpdateService) : base(jobResultsUpdateService, new TracerouteSenderFactory())
        {
        }

        /// <summary>
        /// A null captured packet or a transient exception leads to another attempt; any other
        /// exception propagates after the client is closed. When all attempts fail, the job is
        /// cleared and handed to the standard runner.
        /// </summary>
        internal override async Task<ITracerouteJob> ProbeRouteAsync(ITracerouteJob job, CancellationToken cancellationToken)
        {
            var currentRetry = 0;
            var connectionBasedProbingSucceeds = false;
            // Reset on every call so a fallback from an earlier job on this instance does not
            // carry over into this one.
            behaveAsBase = false;

            while (true)
            {
                // Port 0 lets the OS choose the local port; that port is later taken from the
                // captured SYN/ACK, not from the client.
                var client = new TcpClient(new IPEndPoint(job.SenderSettings.LocalIpAddress, 0));
                client.ReceiveTimeout = TcpConnectionTimeout;
                using (client)
                {
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, Settings.Instance.ConnectionKeepAliveTime);
                    try
                    {
                        var sender = CreateHttpGetSender(job);
                        // Cancellation is checked before the capture starts, so a cancelled job
                        // stops before any connection attempt.
                        CancelJobIfRequested(job.TargetIp, "Capture TCP SYNC/ACK packet", cancellationToken);
                        var tcpLayer = await sender.CaptureResponsePacketAsync(new PacketDeviceWrapper(job.SenderSettings.SenderPacketDevice), client, cancellationToken);

                        if (tcpLayer != null)
                        {
                            // From the captured SYN/ACK: with sequence 1000 and acknowledgment
                            // 5001, probes get sequence 5000 and acknowledgment 1001. Its
                            // destination port is the local port of the open connection and
                            // becomes the probes' source port.
                            await ProbeRouteInternalAsync(job, tcpLayer.AcknowledgmentNumber - 1, tcpLayer.SequenceNumber + 1, tcpLayer.DestinationPort, cancellationToken);

                            Logger.Debug($"Captured Syn/Ack packet from open connection to endpoint {job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort}");

                            connectionBasedProbingSucceeds = true;
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Debug($"Connection based traceroute failed with Endpoint: {job.TargetIp} on Port {job.JobSettings.EndpointPort}", e);
                        // Exceptions from ProbeRouteInternalAsync are caught here too, so a
                        // TracerouteException during hop probing restarts the whole attempt with a
                        // new connection.
                        if (!IsTransient(e))
                            throw;
                        Logger.Debug("Transit exception, continue probing ...");
                    }
                    finally
                    {
                        // GetStream throws on an unconnected client, hence the check; the using
                        // block disposes the client in either case.
                        if (client.Connected)
                        {
                            client.GetStream().Close();
                            client.Close();
                        }
                    }

                    Logger.Debug($"Connection based traceroute failed with Endpoint: {job.TargetIp} on Port {job.JobSettings.EndpointPort}. Retry {currentRetry}/{retryCount}.");
                    // currentRetry counts earlier failed attempts, so with retryCount 2 the
                    // attempts at 0 and 1 continue and the one at 2 gives up.
                    if (currentRetry >= retryCount)
                    {
                        Logger.Debug($"Max amount of retries({retryCount}) has been reached.");
                        break;
                    }

                    // Cancellation during the delay throws out of the method, outside the try, so
                    // no fallback to the standard runner happens.
                    await Task.Delay(retryDelay, cancellationToken);
                }

                // Incremented outside the using block; both breaks leave the loop before reaching
                // it.
                currentRetry++;
            }

            if (connectionBasedProbingSucceeds)
            {
                job.UsedConnectionBased = true;
                Logger.Debug($"Connection based probing succeeds for {job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort}. UsedConnectionBased:{job.UsedConnectionBased}");
                return job;
            }

            // Runs before the fallback so the failed endpoint and port can be cached as
            // unsuitable.
            DecideIfConnectionBasedProbingShouldBeDisabled(job);

            Logger.Info($"Connection based trace route failed on {job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort}, fail back to standard trace route");
            // Paths from a partial connection-based attempt are dropped so the standard run starts
            // empty.
            job.Paths.Clear();
            job.UsedConnectionBased = false;
            // Set before calling base so that RunTestAsync calls made during the base run take the
            // base path.
            behaveAsBase = true;
            return await base.ProbeRouteAsync(job, cancellationToken);
        }

        /// <summary>
        /// When ForceConnectionBasedProbing is on, nothing is cached, so the failure leaves the
        /// endpoint and port unmarked in TimeoutHopsCache.
        /// </summary>
        private void DecideIfConnectionBasedProbingShouldBeDisabled(ITracerouteJob job)
        {
            if (!Settings.Instance.ForceConnectionBasedProbing)
            {
                Logger.DebugFormat("Cache the decision to not use connection based probing on {0}:{1}.", job.JobSettings.Endpoint, job.JobSettings.EndpointPort);
                TimeoutHopsCache.Instance.DisableConnectionBasedProbing(job.JobSettings);
            }
            else
            {
                Logger.DebugFormat("Do not cache the decision to not use connection based probing on {0}:{1}.", job.JobSettings.Endpoint, job.JobSettings.EndpointPort);
            }
        }

        /// <summary>
        /// Builds the sender that opens the connection and captures the SYN/ACK, with source port 0
        /// and no ICMP extension extraction.
        /// </summary>
        private HttpGetSender CreateHttpGetSender(ITracerouteJob job)
        {
            return new HttpGetSender(job, DataHolder, Settings.Instance.TracerouteTimeout, new PacketSettings(mac: new PcapDotNet.Packets.Ethernet.MacAddress(job.SenderSettings.Mac),
                arpMac: new PcapDotNet.Packets.Ethernet.MacAddress(job.GatewayMac),
                source: new PcapDotNet.Packets.IpV4.IpV4Address(job.SenderSettings.LocalIpAddress.ToString()),
                destination: new PcapDotNet.Packets.IpV4.IpV4Address(job.TargetIp.ToString()),
                protocol: ProtocolType.Tcp,
                port: job.JobSettings.EndpointPort), extractIcmpExtention: false, sourcePort: 0);
        }

        /// <summary>
        /// Only TracerouteException returns true. MutexException is logged at info level and, like
        /// any other type, returns false, so the caller rethrows.
        /// </summary>
        bool IsTransient(Exception exception)
        {
            if (exception is MutexException)
            {
                Logger.Info($"Connection based traceroute failed due to Mutex waiting timeout", exception);
                return false;
            }

            if (exception is TracerouteException)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends TTL-limited probes inside the captured connection for a configured number of
        /// rounds and turns the collected hops into paths. If no path can be built it returns
        /// early, with UsedConnectionBased already set to true.
        /// </summary>
        private async Task<ITracerouteJob> ProbeRouteInternalAsync(ITracerouteJob job, uint initSeqNum, uint initAckNum, ushort dport, CancellationToken ct)
        {
            Logger.Info($"Probing {job.JobSettings.Endpoint} using source port {job.SourcePort}");
            var packetSettings = new PacketSettings(mac: new PcapDotNet.Packets.Ethernet.MacAddress(job.SenderSettings.Mac), arpMac: new PcapDotNet.Packets.Ethernet.MacAddress(job.GatewayMac), source: new PcapDotNet.Packets.IpV4.IpV4Address(job.SenderSettings.LocalIpAddress.ToString()), destination: new PcapDotNet.Packets.IpV4.IpV4Address(job.TargetIp.ToString()), protocol: ProtocolType.Tcp, port: job.JobSettings.EndpointPort, seqNum: initSeqNum)
            {
                AcknowledgmentNumber = initAckNum,
                Host = job.JobSettings.Endpoint,
                SourcePort = dport
            };

            job.UpdatedMaxTtl(portAvailable: true);

            var allHopsResults = new List<Task<IList<HopInfo>>>();
            var allHops = new List<HopInfo>();
            for (var round = 0; round < Settings.Instance.NumberOfRoundsPerProbeConnection; round++)
            {
                CancelJobIfRequested(job.TargetIp, $"Round {round}", ct);
                // Done is shared through DataHolder. Clearing it each round lets that round launch
                // TTLs again, and once it turns true no higher TTL is launched in that round.
                DataHolder.Done = false;
                for (var ttl = job.JobSettings.StartingTtl; !DataHolder.Done && ttl <= job.JobSettings.MaxTtl; ttl++)
                {
                    CancelJobIfRequested(job.TargetIp, $"TTL {ttl}", ct);

                    var hopTimeout = job.GetAdjustedHopTimeout(ttl);
                    // All TTLs of a round run concurrently; ICMP extensions are extracted only in
                    // round 0.
                    var sender = GetSender(isConnectionBasedProbing: true, job: job, packetSettings: packetSettings, ttl: ttl, timeout: hopTimeout, extractIcmpExtension: round == 0);
                    allHopsResults.Add(sender.RunAsync(new PacketDeviceWrapper(job.SenderSettings.SenderPacketDevice), ct));
                }

                await Task.WhenAll(allHopsResults);

                // Results are read only after WhenAll has completed, so no task blocks here; null
                // hop results are discarded.
                allHops.AddRange(allHopsResults.SelectMany(task => task.Result).Where(hopInfo=>hopInfo!=null));

                //Allow to rerun connection based probing by all threads
                allHopsResults.Clear();
            }

            //Workaround to have all hops on the UI, since the UI only shows job.Hops ... 
            (job.Hops as ThreadSafeList<HopInfo>)?.AddRange(allHops);

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"Original hops for {job.TargetIp}: {Environment.NewLine}{string.Join("->", job.Hops)}");
            }

            job.UsedConnectionBased = true;

            //Path configurations are cleared once the convert to path is completed
            job.Paths.Clear();
            job.ConvertResultsToConsistentPath();
            if (!job.Paths.Any())
            {
                Logger.Debug("No traceroute paths are found. job.Paths should contains at least one traceroute path.");
                return job;
            }

            await RetestTimeoutHopsAsync(job, packetSettings, ct);

            DebugLogPathStrings(job, "Paths After Retest Timeouts");

            // Updated after the retest so the cache reflects the retested timeout hops.
            TimeoutHopsCache.Instance.UpdateCache(job);

            if (!Settings.Instance.DisablePerformanceTest)
                await ProbePerformanceMetricsAsync(job, packetSettings, ct);
            else
                Logger.Debug("Performance Probing is disabled for " + nameof(ConnectionBasedRunner) + ", skip it");

            // Must run before the loop below forces DestinationReached to true; after that loop
            // this check could never fail.
            if (!job.Paths.All(x => x.DestinationReached))
                TimeoutHopsCache.Instance.DisableConnectionBasedProbing(job.JobSettings);

            DebugLogPathStrings(job, "Paths After Probe Performance");

            foreach (var path in job.Paths)
            {
                path.PortClosed = false;

                // At this point we know we are dealing with a TCP Connection-Base Traceroute to a specific port
                // Thus, we can define the connection to the target as successful
                path.DestinationReached = true;
            }

            if (Settings.Instance.ExportPaths)
            {
                // A null TargetIp passes string.Empty instead of throwing.
                ResultsExporter.Default.ExportPaths(job, true, job.TargetIp?.ToString() ?? string.Empty);
            }

            return job;
        }

        /// <summary>
        /// Per-hop test hook: during a fallback run it defers to the base test; otherwise it calls
        /// the six-argument overload with true.
        /// </summary>
        protected override Task<HopInfo> RunTestAsync(ITracerouteJob job, PacketSettings packetSettings, int ttl, int timeout, CancellationToken ct)
        {
            if (behaveAsBase)
                return base.RunTestAsync(job, packetSettings, ttl, timeout, ct);

            return RunTestAsync(job, packetSettings, ttl, timeout, ct, true);
        }
    }
}
