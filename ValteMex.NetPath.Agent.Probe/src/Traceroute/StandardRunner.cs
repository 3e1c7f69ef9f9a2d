/*
 * Runs one TCP traceroute job from start to finish and reports its paths. ExecuteAsync prepares
 * the job and calls ProbeRouteAsync, which checks the endpoint port with a TCP handshake and sends
 * rounds of TTL-limited probes through senders from the factory. It then builds paths from the
 * collected hops, retests hops that timed out, and optionally runs per-hop performance tests that
 * adjust packet loss and response time, with smoothing. The runner's DataHolder is handed to every
 * sender it creates, and its Done flag is what ends a TTL sweep early. The finished paths are
 * pushed through the job results update service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Agent.Probe.Traceroute.Packet;
using ValteMex.NetPath.Agent.Probe.Traceroute.Sender;
using ValteMex.NetPath.Agent.Probe.Traceroute.Util;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probing.Common.Util;
using ValteMex.NetPath.Shared.ErrorCodes;
using ValteMex.NetPath.Shared.Util;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Agent.Probe.Traceroute
{
    /// <summary>
    /// Holds one DataHolder and one sender factory per instance, so every job run on the same
    /// instance shares that DataHolder.
    /// </summary>
    internal class StandardRunner : ITracerouteRunner
    {
        /// <summary>
        /// These static values are read from Settings once, when the type is first used; later
        /// changes to Settings do not reach them.
        /// </summary>
        private static readonly Log Logger = new Log();
        /// <summary>
        /// Number of full TTL sweeps in ProbeRouteAsync; it also multiplies the time estimate used
        /// to decide whether to shrink MaxTtl.
        /// </summary>
        private static readonly int NumOfRoundsPerProbe = Settings.Instance.NumberOfRoundsPerProbeStandard;
        /// <summary>
        /// Used only as the weight of the smoothing loss in SmoothPacketLossOnPath; the packet
        /// counts the senders use are read from Settings each time they are needed.
        /// </summary>
        private static readonly int NumOfPerfPacketsPerHop = Settings.Instance.NumOfPerfPacketsPerHop;
        private static readonly bool EnablePacketLossSmoothing = Settings.Instance.EnablePacketLossSmoothing;
        /// <summary>
        /// Compared with the TTL of an endpoint performance result to spot a test that ran at the
        /// system maximum and timed out.
        /// </summary>
        private static readonly int SystemMaxTtl = Settings.Instance.MaxTtl;

        /// <summary>
        /// Not readonly, because SetJobResultsUpdateService can replace it between runs.
        /// </summary>
        private IJobResultsUpdateService jobResultsUpdateService;
        /// <summary>
        /// Passed to every sender built in GetSender; its Done flag is reset at the start of each
        /// probing round and stops the TTL loop once set.
        /// </summary>
        protected DataHolder DataHolder { get; }
        private readonly ITracerouteSenderFactory senderFactory;
        /// <summary>
        /// Milliseconds: used both as the TcpClient ReceiveTimeout and through
        /// TimeSpan.FromMilliseconds in CheckPortAvailable.
        /// </summary>
        protected static readonly int TcpConnectionTimeout = Settings.Instance.TcpConnectTimeout;

        /// <summary>
        /// Production constructor that uses the default sender factory.
        /// </summary>
        public StandardRunner(IJobResultsUpdateService jobResultsUpdateService) :
            this(jobResultsUpdateService, new TracerouteSenderFactory())
        {
        }

        /// <summary>
        /// Lets a different sender factory be injected; the DataHolder is sized by the configured
        /// retry count.
        /// </summary>
        internal StandardRunner(IJobResultsUpdateService jobResultsUpdateService, ITracerouteSenderFactory tracerouteSenderFactory)
        {
            this.DataHolder = new DataHolder(Settings.Instance.NumberOfRetries);
            this.jobResultsUpdateService = jobResultsUpdateService;
            this.senderFactory = tracerouteSenderFactory;
        }

        /// <summary>
        /// Returns an empty list, publishing nothing, when DNS resolution hit a server error or
        /// when probing threw MutexException. Any other failure to reinitialize publishes a failed
        /// job instead. Cancellation from probing or from publishing reaches the caller.
        /// </summary>
        public async Task<List<TraceRoutePath>> ExecuteAsync(ITracerouteJob job, CancellationToken cancellationToken)
        {
            job.StartRun();
            // The job is rebuilt by the TCP job factory; all later steps work on this wrapped job,
            // not on the one passed in.
            var jobToExecute = TcpTracerouteJobFactory.Default.CreateTracerouteJob(job);

            if (!jobToExecute.Reinitialize())
            {
                //can't get default gateway mac address, abort
                Logger.Error(
                    "Failed to reinitialize the job either unable to retrieve IP address for target site: " +
                    jobToExecute.JobSettings.Endpoint +
                    ", or unable to get default gateway mac address. aborting...", ErrCode.From(Codes.Probe.StandardRunnerCanNotReinitialize));
                // A DNS server error ends the run here, so the result service gets no entry for
                // this endpoint.
                if (jobToExecute.DnsResolutionStatus == DnsResolutionStatus.DnsServerError)
                {
                    return new List<TraceRoutePath>();
                }

                // Any other reinitialize failure still publishes results below, using a job the
                // factory builds as failed.
                jobToExecute = TcpTracerouteJobFactory.Default.CreateFailedJob(job, true);
            }
            else
            {
                try
                {
                    // Only MutexException is caught here; an OperationCanceledException thrown
                    // while probing leaves ExecuteAsync directly.
                    await this.ProbeRouteAsync(jobToExecute, cancellationToken);
                }
                catch (MutexException e)
                {
                    Logger.Info($"traceroute failed due to Mutex waiting timeout", e);

                    return new List<TraceRoutePath>();
                }
            }

            try
            {
                // The FQDN update is awaited before the paths are converted, so the conversion
                // runs on the updated job.
                await jobToExecute.UpdateFqdnAsync(cancellationToken);
                await jobResultsUpdateService.UpdatePathResultsAsync(jobToExecute.ConvertPathsToPathResults(),
                    cancellationToken);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Failures of the FQDN update or publishing are logged and swallowed, and the
                // paths probed so far are still returned; cancellation passes through the
                // exception filter.
                Logger.Error("Error when Updating path results for Endpoint (" + jobToExecute.JobSettings.Endpoint + "): " + exception.Message, ErrCode.From(Codes.Probe.StandardRunnerCanNotUpdatePathResults, exception));
            }

            Logger.Info($@"Finished probing {jobToExecute.JobSettings.Endpoint} using source port {jobToExecute.SourcePort}");

            // ToList returns a new list, so later changes to job.Paths do not alter what the
            // caller receives.
            return jobToExecute.Paths.ToList();
        }

        /// <summary>
        /// Affects only runs that start after the call, because ExecuteAsync reads the field when
        /// it publishes.
        /// </summary>
        public void SetJobResultsUpdateService(IJobResultsUpdateService jobResultsUpdateServiceInput)
        {
            this.jobResultsUpdateService = jobResultsUpdateServiceInput;
        }

        /// <summary>
        /// Pipeline order matters. The port check sets MaxTtl; TTL sweeps fill Hops; Paths are
        /// rebuilt from Hops; timeout hops are retested before the timeout cache is updated;
        /// performance tests run; flags are computed last so they see the final metrics.
        /// </summary>
        internal virtual async Task<ITracerouteJob> ProbeRouteAsync(ITracerouteJob job, CancellationToken cancellationToken)
        {
            bool isPortAvailable = false;

            try
            {
                // An exception from the port check is only logged, and the port is treated as
                // unavailable.
                isPortAvailable = this.CheckPortAvailable(job);
            }
            catch (Exception ex)
            {
                Logger.Warn($"Error when checking endpoint ping status and tcp three way handshaking on host: {job.TargetIp} : {job.JobSettings.EndpointPort}. {ex.Message}", ErrCode.From(Codes.Probe.PortAvailabilityCheckError));
            }

            Logger.Info($@"Probing {job.JobSettings.Endpoint} using source port {job.SourcePort}");

            // Must run before the time-budget check below, which reads the MaxTtl this call leaves
            // on the job.
            job.UpdatedMaxTtl(isPortAvailable);

            // Base settings shared by all probes of this job; GetSender gives each probe its own
            // instance with its TTL set.
            var packetSettings = new PacketSettings(
                srcMac: new(job.SenderSettings.Mac),
                dstMac: new(job.GatewayMac),
                srcIp: new(job.SenderSettings.LocalIpAddress.ToString()),
                dstIp: new(job.TargetIp.ToString()),
                protocolType: ProtocolType.Tcp,
                destPort: job.JobSettings.EndpointPort)
            {
                SourcePort = job.SourcePort,
                Host = job.JobSettings.Endpoint
            };

            // This trims long sweeps to an unreachable port. Example: a 1000 ms adjusted hop
            // timeout, MaxTtl 30 equal to the system maximum, and 2 rounds give 60000 ms. A 45 s
            // job timeout is 45000 ms, which is less, so MaxTtl is cut.
            if (!isPortAvailable && job.JobSettings.MaxTtl >= Settings.Instance.MaxTtl)
            {
                // Optimize time for route tracing to ensure updateMaxTtl winthin job time.
                var adjustedMaxHopTimeout = job.GetAdjustedHopTimeout(job.JobSettings.MaxTtl) * job.JobSettings.MaxTtl * NumOfRoundsPerProbe;
                // JobTimeout is scaled by 1000 to compare with hop timeouts in milliseconds, and
                // the cut only happens when MaxTtl equals the configured maximum exactly.
                if (((job.JobTimeout * 1000) < adjustedMaxHopTimeout) && (job.JobSettings.MaxTtl == Settings.Instance.MaxTtl))
                {
                    var prevMaxTtl = job.JobSettings.MaxTtl;
                    // The cast truncates the product, so a MaxTtl of 25 would become 17.
                    job.JobSettings.MaxTtl = (int)(job.JobSettings.MaxTtl * 0.7f);
                    Logger.Debug($"Reduce {job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort} job maxTtl from {prevMaxTtl} to be {job.JobSettings.MaxTtl} because port is not available");
                }
            }

            // Reused across rounds; it is cleared after each round so WhenAll waits only on that
            // round's sends.
            var tasks = new List<Task<IList<HopInfo>>>();
            var initialResults = new List<HopInfo>();
            for (var round = 0; round < NumOfRoundsPerProbe; round++)
            {
                // Cancellation is checked before every round and every TTL; the resulting
                // OperationCanceledException leaves through ExecuteAsync.
                CancelJobIfRequested(job.TargetIp, $"Round {round}", cancellationToken);
                // Reset each round; otherwise a Done set in one round would stop every later round
                // before it sends anything.
                this.DataHolder.Done = false;

                // Sends are started without awaiting, so all TTLs of a round run at once; the loop
                // stops issuing higher TTLs as soon as Done is observed as set.
                for (var ttl = job.JobSettings.StartingTtl; !this.DataHolder.Done && ttl <= job.JobSettings.MaxTtl; ttl++)
                {
                    CancelJobIfRequested(job.TargetIp, $"TTL {ttl}", cancellationToken);
                    var adjustedHopTimeout = job.GetAdjustedHopTimeout(ttl);
                    // Initial sweeps use packet-based probes (isConnectionBasedProbing false) and
                    // the default extractIcmpExtension of true.
                    tasks.Add(this.GetSender(false, job, packetSettings, ttl, adjustedHopTimeout)
                        .RunAsync(new PacketDeviceWrapper(job.SenderSettings.SenderPacketDevice), cancellationToken));
                }

                // Depends on ttl, so need to wait for it to finish
                await Task.WhenAll(tasks);
                // Reading Result is non-blocking here because WhenAll has completed; null hops are
                // dropped. These results reach job.Hops only when Hops is a
                // ThreadSafeList<HopInfo>.
                initialResults.AddRange(tasks.SelectMany((task) => task.Result).Where(hopInfo => hopInfo != null));
                tasks.Clear();
            }

            (job.Hops as ThreadSafeList<HopInfo>)?.AddRange(initialResults);
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"Original hops for {job.TargetIp}: {Environment.NewLine}{string.Join("->", job.Hops)}");
            }

            // Paths are cleared so ConvertResultsToConsistentPath rebuilds them only from the hops
            // just collected.
            job.Paths.Clear();
            job.ConvertResultsToConsistentPath();

            // With no path, retesting, performance tests, flags and export are all skipped.
            if (job.Paths.Count == 0)
            {
                return job;
            }

            await this.RetestTimeoutHopsAsync(job, packetSettings, cancellationToken);

            this.DebugLogPathStrings(job, "Paths After Retest Timeouts");

            // Runs after the retest so the cache sees timeout hops that the retest may have
            // answered.
            TimeoutHopsCache.Instance.UpdateCache(job);

            if (!Settings.Instance.DisablePerformanceTest)
            {
                await this.ProbePerformanceMetricsAsync(job, packetSettings, cancellationToken);
            }
            else
            {
                Logger.Debug("Performance Probing is disabled for StandardRunner, skip it");
            }

            this.DebugLogPathStrings(job, "Paths After Probe Performance");

            // Computed after the performance step so flags reflect the updated loss and response
            // times.
            job.CalculatePathFlags();

            if (Settings.Instance.ExportPaths)
            {
                // An empty string is passed when TargetIp is null.
                ResultsExporter.Default.ExportPaths(job, true, job.TargetIp?.ToString() ?? string.Empty);
            }

            return job;
        }

        /// <summary>
        /// The joined path text is built only when debug logging is on and there is a path, so it
        /// costs nothing otherwise.
        /// </summary>
        protected void DebugLogPathStrings(ITracerouteJob job, string stepName)
        {
            if (Logger.IsDebugEnabled && job.Paths.Count > 0)
            {
                Logger.Debug($"{stepName} - {job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort}{Environment.NewLine} {string.Join(Environment.NewLine, job.Paths)}");
            }
        }

        /// <summary>
        /// Run testing for all unrespond hops (dynamic packetloss detection with 5 tries).
        /// </summary>
        /// <param name="job"></param>
        /// <param name="packetSettings"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        protected async Task RetestTimeoutHopsAsync(ITracerouteJob job, PacketSettings packetSettings, CancellationToken ct)
        {
            // When no TTL needs a retest, duplicate endpoints are still consolidated. The cast
            // requires the job to be a TracerouteJob; any other ITracerouteJob makes it throw
            // InvalidCastException.
            var ttls = job.GetTimeoutTtlsForRetest();
            if (ttls.Count == 0)
            {
                ((TracerouteJob)job).ConsolidateDuplicateEndpoints();
                return;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"Endpoint {job.JobSettings.Endpoint} contains new timeout hops... retesting hops: " +
                             string.Join(",", ttls));
            }
                
            // All retests run concurrently with the global TracerouteTimeout rather than the
            // per-hop adjusted timeout; the results array, including any nulls, goes to
            // UpdatePaths.
            var results = await Task.WhenAll(ttls.Select(t => this.RunTestAsync(job, packetSettings, t, Settings.Instance.TracerouteTimeout, ct)));
            job.UpdatePaths(results);
        }

        /// <summary>
        /// There are three outcomes. If any non-timeout, non-destination hop shows loss, it returns
        /// every such hop's TTL above 0. Otherwise it returns the single highest reachable TTL
        /// below the path's top TTL, if there is one. Otherwise it returns an empty list. Example:
        /// TTLs 1 to 5, all reachable with no loss and 5 the destination, give [4].
        /// </summary>
        internal IList<int> GetInitialTtlListForPerformanceProbing(ITracerouteJob job)
        {
            var firstPath = job.Paths.FirstOrDefault();
            if (firstPath == null)
            {
                return new List<int>();
            }
            List<int> initialTtlListForPerformanceProbing = new List<int>();
            // Max on the node TTLs throws on an empty sequence, so the first path must have at
            // least one node.
            var maxTtl = firstPath.Nodes.Max(x => x.HopInfo.Ttl);
            if (firstPath.Nodes.Any(node => node.HopInfo.Hopstatus != HopStatus.Timeout && !node.HopInfo.DestinationReached && node.HopInfo.PacketLoss > 0))
            {
                initialTtlListForPerformanceProbing.AddRange(firstPath.Nodes.Where(node => node.HopInfo.Hopstatus != HopStatus.Timeout && !node.HopInfo.DestinationReached && node.HopInfo.Ttl > 0).Select(x => x.HopInfo.Ttl).ToList());
            }
            else if (firstPath.Nodes.Any(x => x.HopInfo.Hopstatus == HopStatus.Reachable && x.HopInfo.Ttl > 0 && x.HopInfo.Ttl < maxTtl))
            {
                // The earlier Any guarantees at least one matching node, so this Max has input.
                var lastReachableTtl = firstPath.Nodes.Where(x => x.HopInfo.Hopstatus == HopStatus.Reachable && x.HopInfo.Ttl < maxTtl).Max(x => x.HopInfo.Ttl);
                initialTtlListForPerformanceProbing.Add(lastReachableTtl);
            }

            return initialTtlListForPerformanceProbing;
        }

        /// <summary>
        /// This method calculates the performance results during probing and after consolidation of duplicate hops.
        /// </summary>
        /// <param name="job">The TCP Traceroute Job</param>
        /// <param name="packetSettings"><see cref="PacketSettings"/></param>
        /// <param name="ct">The task cancellation control</param>
        /// <returns></returns>
        protected async Task<ITracerouteJob> ProbePerformanceMetricsAsync(ITracerouteJob job, PacketSettings packetSettings, CancellationToken ct)
        {
            // An endpoint that is reached with near-zero loss takes the smoothing branch and
            // returns early. In that branch the remaining hops are not tested, and
            // ConsolidateDuplicateEndpoints is not called.
            var firstPath = job.Paths.FirstOrDefault();
            if (firstPath == null)
                return job;

            // The returned list may be cleared or narrowed by GetPerformanceResultAsync, and the
            // rest of this method uses that modified list.
            var ttlsToTest = GetInitialTtlListForPerformanceProbing(job);

            var endpointResults = await GetPerformanceResultAsync(job, packetSettings, ct, ttlsToTest);

            if (firstPath.DestinationReached && endpointResults.Count > 0)
            {
                var smoothingPacketLoss = GetSmoothingPacketLoss(job, endpointResults);
                // PacketLoss is on a 0 to 100 scale, as the *100 formulas in this class show, so
                // 0.01 means essentially no loss.
                if (smoothingPacketLoss < 0.01)
                {
                    SmoothPacketLossOnPath(job, ttlsToTest, endpointResults, smoothingPacketLoss);
                    return job;
                }
            }

            // Tests concurrently every non-timeout, non-destination TTL above 0 that was not
            // already tested, each with its adjusted hop timeout.
            var resultList = (await Task.WhenAll(firstPath.Nodes
                    .Where(node => node.HopInfo.Hopstatus != HopStatus.Timeout && !node.HopInfo.DestinationReached)
                    .Select(x => x.HopInfo.Ttl).Where(y => y > 0 && !ttlsToTest.Contains(y))
                    .Select(z => this.RunTestAsync(job, packetSettings, z, job.GetAdjustedHopTimeout(z), ct)))).ToList();

            resultList.AddRange(endpointResults);
             
            // The highest TTL on the path from the first sweep; results reported at the system
            // MaxTtl are matched to this node.
            var orignalEndpointTtl = firstPath.Nodes.Max(x => x.HopInfo.Ttl);
             
            // Sorted by TTL ascending so that Skip(i + 1) below yields only the hops further along
            // the path; null results are dropped.
            var htList = resultList.Where(hop => hop != null).OrderBy(hop => hop.Ttl).ToList();
            for (var i = 0; i < htList.Count; i++)
            {
                var result = htList[i];
                // if result's ttl is larger than max ttl during first test round, we need to use existing node to query instead
                var ttlToMatch = result.Ttl == Settings.Instance.MaxTtl ? orignalEndpointTtl : result.Ttl;
                var hopInfo = firstPath.Nodes.FirstOrDefault(n => n.HopInfo.Ttl == ttlToMatch)?.HopInfo;
                if (hopInfo != null)
                {
                    // A null response time from the test keeps the RTT from the sweep.
                    hopInfo.Responsetime = result.Responsetime ?? hopInfo.Responsetime;
                    HopInfoHelper.UpdateHopPacketLossWithPerfTest(hopInfo, result, hopInfo.DestinationReached);
                    // Destination results are merged above but are neither smoothed against later
                    // hops nor logged here.
                    if (!result.DestinationReached)
                    {
                        if (EnablePacketLossSmoothing)
                        {
                            var pathPerfHopsAfterCurrent = htList.Skip(i + 1);
                            // Only higher-TTL performance results are used, so a hop is never
                            // smoothed with its own or earlier tests.
                            this.SmoothingPacketLossWithNextHopsPerfTests(hopInfo, pathPerfHopsAfterCurrent.ToList());
                        }
                        Logger.Debug($"ConnectionBased: {job.UsedConnectionBased}, Endpoint {job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort}, TTL={hopInfo.Ttl}, " +
                                  $"RTT={hopInfo.Responsetime}, SendPackets={hopInfo.SentPackets}, PacketLoss={hopInfo.PacketLoss:f2}, PathEnd={hopInfo.EndOfPath}");
                    }
                }
            }

            // Endpoint metrics are recomputed after all hop updates, then duplicate endpoints are
            // merged; this also requires a TracerouteJob.
            job.UpdateEndpointMetrics();

            ((TracerouteJob)job).ConsolidateDuplicateEndpoints();

            return job;
        }

        /// <summary>
        /// Pools a hop's counts with those of later hops only when its loss exceeds theirs, and
        /// writes back only LostPackets. Example: a hop with 5 of 10 lost (50%) against later hops
        /// with 2 of 20 lost (10%) gives 7*100/30 = 23.33%. Its LostPackets becomes
        /// ceil(23.33*10/100) = 3.
        /// </summary>
        private void SmoothingPacketLossWithNextHopsPerfTests(HopInfo pathHopInfo, IList<HopInfo> perfHopsAfter)
        {
            // no result for next hops, cannot do smoothing
            if (perfHopsAfter == null || perfHopsAfter.Count == 0)
            {
                return;
            }
            var perfSentPacketsOfNextHops = perfHopsAfter.Sum(hop => hop.SentPackets);
            var perfLostPacketsOfNextHops = perfHopsAfter.Sum(hop => hop.LostPackets);
            // as MOS score calculation will use max value of packet loss, need to consider next hops as convervative side.
            var nextHopsMaxPacketLoss = perfLostPacketsOfNextHops * 100.0f / perfSentPacketsOfNextHops;
            var originalPacketLoss = pathHopInfo.PacketLoss;
            if (originalPacketLoss > nextHopsMaxPacketLoss) 
            {
                var smoothedFinalPacketLoss = (pathHopInfo.LostPackets + perfLostPacketsOfNextHops) * 100.0f / (pathHopInfo.SentPackets + perfSentPacketsOfNextHops);
                // since we round up final result, should roud up when converting back to lost packets.
                pathHopInfo.LostPackets = (int) Math.Ceiling(smoothedFinalPacketLoss * pathHopInfo.SentPackets / 100); // due to rounding to int, might not be exactly same as smoothedFinalPacketLoss.
                Logger.Debug($"Smoothing with next hop perf tests, OriginalPacketLoss: {originalPacketLoss:f2}, smoothedFinalPacketLoss: {smoothedFinalPacketLoss:f2}, " +
                             $"Hop SP/LP:{pathHopInfo.SentPackets}/{pathHopInfo.LostPackets}, nextHopPacketLoss: {nextHopsMaxPacketLoss:f2}, " +
                             $"nextHop SP/LP:{perfSentPacketsOfNextHops}/{perfLostPacketsOfNextHops} for ttl: {pathHopInfo.Ttl}");
            }
        }


        /// <summary>
        /// Create a <see cref="ITracerouteSender"/> instance 
        /// what kind sender you go deep in <see cref="TracerouteSenderFactory.CreateSender"/>
        /// </summary>
        /// <param name="isConnectionBasedProbing"></param>
        /// <param name="job"></param>
        /// <param name="packetSettings"></param>
        /// <param name="ttl"></param>
        /// <param name="timeout"></param>
        /// <param name="extractIcmpExtension"></param>
        /// <returns></returns>
        protected ITracerouteSender GetSender(bool isConnectionBasedProbing, ITracerouteJob job, PacketSettings packetSettings, int ttl, int timeout, bool extractIcmpExtension = true)
        {
            // Each sender gets its own PacketSettings instance with its TTL, so setting Ttl leaves
            // the base settings as they were.
            var newPacketSetting = new PacketSettings(packetSettings) { Ttl = ttl };
            return this.senderFactory.CreateSender(isConnectionBasedProbing, job, this.DataHolder, timeout, newPacketSetting, extractIcmpExtension);
        }

        /// <summary>
        /// Virtual overload that defaults to packet-based probing; callers in this class go through
        /// it.
        /// </summary>
        protected virtual Task<HopInfo> RunTestAsync(ITracerouteJob job, PacketSettings packetSettings, int ttl, int timeout, CancellationToken ct) =>
            this.RunTestAsync(job, packetSettings, ttl, timeout, ct, false);

        protected async Task<HopInfo> RunTestAsync(ITracerouteJob job, PacketSettings packetSettings, int ttl, int timeout, CancellationToken ct, bool isConnectionBasedProbing)
        {
            // With dynamic endpoint testing off, one sender sends all performance packets for the
            // TTL; otherwise RunTestIndividuallyAsync uses one sender per packet and merges the
            // results.
            if (!Settings.Instance.EnableDynamicEndPointPerformanceTest)
            {
                return await this.GetSender(isConnectionBasedProbing, job, packetSettings, ttl, timeout, false)
                    .RunAsync(new PacketDeviceWrapper(job.SenderSettings.SenderPacketDevice), Settings.Instance.NumOfPerfPacketsPerHop, ct);
            }

            return await this.RunTestIndividuallyAsync(job, packetSettings, ttl, timeout, ct, isConnectionBasedProbing);
        }

        /// <summary>
        /// Run testing against ttl with timeout
        /// NumOfPerfPacketsPerHop is number of tries for performance test.
        /// </summary>
        /// <param name="job"></param>
        /// <param name="packetSettings"></param>
        /// <param name="ct"></param>
        /// <returns>Waste 5*timeout for total </returns>
        private async Task<HopInfo> RunTestIndividuallyAsync(ITracerouteJob job, PacketSettings packetSettings, int ttl, int timeout, CancellationToken ct, bool isConnectionBasedProbing)
        {
            IList<Task<HopInfo>> tasks = new List<Task<HopInfo>>();

            // this is old source port in which for multiple paths will be consolidated. The consolidated source port is different.
            var oldSourcePort = packetSettings.SourcePort;
            // The senders are created in turn but all run concurrently; each sends a single
            // packet.
            for (var i = 0; i < Settings.Instance.NumOfPerfPacketsPerHop; ++i)
            {
                var sender = GetSender(isConnectionBasedProbing, job, packetSettings, ttl, timeout, false);
                tasks.Add(sender.RunAsync(new PacketDeviceWrapper(job.SenderSettings.SenderPacketDevice), 1, ct));
            }
            // reset the source port is needed cause the Hops after RunMechanism will have source port as `oldSourcePort`
            // without this line the source port won't match.
            packetSettings.SourcePort = oldSourcePort;

            var hopInfoResults = await Task.WhenAll(tasks);

            // The single-packet results are merged into one HopInfo; the result can be null, which
            // the debug branch below handles.
            var finalHopInfo = RouteComparator.Instance.ConsolidateHops(hopInfoResults.ToList(), false, true);

            if (Logger.IsDebugEnabled)
            {
                if (finalHopInfo != null)
                {
                    Logger.Debug($"Perf Test for endpoint {job.TargetIp} - TTL: {finalHopInfo.Ttl}, SentPackets: {finalHopInfo.SentPackets}, " +
                                 $"LostPackets: {finalHopInfo.LostPackets}, RTT: {finalHopInfo.Responsetime}, DestinationReached: {finalHopInfo.DestinationReached}");
                }
                else
                {
                    Logger.Debug($"Perf Test for endpoint {job.TargetIp} fails to get valid hop");
                }
            }

            return finalHopInfo;
        }

        private async Task<IList<HopInfo>> GetPerformanceResultAsync(ITracerouteJob job, PacketSettings packetSettings, CancellationToken cancellationToken, IList<int> ttlsToTest)
        {
            // A sender that sends all packets at once gets five times the adjusted hop timeout.
            // Example: 2000 ms becomes 10000 ms, while single-packet senders keep 2000 ms.
            var endpointResults = !Settings.Instance.EnableDynamicEndPointPerformanceTest
                ? await Task.WhenAll(ttlsToTest.Select(x => this.RunTestAsync(job, packetSettings, x, 5 * job.GetAdjustedHopTimeout(x), cancellationToken)))
                : await Task.WhenAll(ttlsToTest.Select(x => this.RunTestAsync(job, packetSettings, x, job.GetAdjustedHopTimeout(x), cancellationToken)));

            var endpointTtl = job.GetEndpointTtl();

            // If any test returned null, the caller's TTL list is rewritten. It is cut to just the
            // endpoint TTL when that TTL produced a result. Otherwise it is emptied, so the caller
            // then tests every hop.
            if (endpointResults.Any(x => x == null))
            {
                ttlsToTest.Clear();
                // Only count result when not null.
                if (endpointResults.Where(hopInfo => hopInfo != null).Any(y => y.Ttl == endpointTtl))
                {
                    ttlsToTest.Add(endpointTtl);
                    endpointResults = endpointResults.Where(x => x != null && x.Ttl == endpointTtl).ToArray();
                    Logger.Debug($"Last router for endpoint {job.TargetIp} didn't have perform results. " +
                                 "Only use endpoint results");
                }
                else
                {
                    endpointResults = Array.Empty<HopInfo>();
                    Logger.Debug($"endpoint {job.TargetIp} didn't have perform results. Run performance probing against all hops");
                }
            }

            // With no null results, the results and the TTL list are returned unchanged.
            return endpointResults;
        }

        /// <summary>
        /// This method is for extreme cases when endpoint has xxx% packet loss while last hop has 100% packet loss.
        /// As long as we think endpoint is reachable, we should apply smoothing to all the hops in middle.
        /// For endpoint, we (apply smoothing if needed) should use endpoint perfmance test result
        /// </summary>
        /// <param name="job"></param>
        /// <param name="ttlsToTest"></param>
        /// <param name="endpointResults"></param>
        /// <param name="smoothingPacketLoss"></param>
        private void SmoothPacketLossOnPath(ITracerouteJob job, IList<int> ttlsToTest, IList<HopInfo> endpointResults, float smoothingPacketLoss)
        {
            // Applies a smoothing loss below 0.01% across the path. Hops in ttlsToTest take their
            // own performance result. Other hops up to the highest tested TTL are blended with the
            // smoothing loss when smoothing is enabled. Hops at 100% loss, negative loss or TTL 0
            // are left alone.
            var path = job.Paths.FirstOrDefault();
            if (path == null)
                return;
            // The caller only gets here with a non-empty result list, so this Max has input.
            var maxTtl = endpointResults.Max(y => y.Ttl);
            foreach (var hop in path.Nodes.Where(x => x.HopInfo.PacketLoss < 100 && x.HopInfo.PacketLoss >= 0 && x.HopInfo.Ttl > 0))
            {
                if (ttlsToTest.Contains(hop.HopInfo.Ttl) && endpointResults.Any(x => x.Ttl == hop.HopInfo.Ttl))
                {
                    var hopInfoResult = endpointResults.First(x => x.Ttl == hop.HopInfo.Ttl);
                    hop.HopInfo.Responsetime = hopInfoResult.Responsetime ?? hop.HopInfo.Responsetime;
                    var originalPacketLoss = hop.HopInfo.PacketLoss;
                    var isDestinationReached = hop.HopInfo.DestinationReached;
                    HopInfoHelper.UpdateHopPacketLossWithPerfTest(hop.HopInfo, hopInfoResult, isDestinationReached);
                    // If last hop is unreachable, ITracerouteSender will wait for timeout of 2 seconds unless the packet is duplicate.
                    // wait for 2s is too long, so set least packet loss to previous ttl packet loss.
                    if (hopInfoResult.Ttl == SystemMaxTtl && hopInfoResult.Hopstatus == HopStatus.Timeout)
                    {
                        Logger.Info("Endpoint performance test ran into timeout");
                        // Example: with a smoothing loss of 0 and 10 sent packets, Round gives 0,
                        // so the hop's lost count becomes 0.
                        hop.HopInfo.LostPackets = Math.Min((int)Math.Round(smoothingPacketLoss * hop.HopInfo.SentPackets / 100), hop.HopInfo.LostPackets);
                    }
                    Logger.Debug($"With EndpointResults, originalPacketLoss: {originalPacketLoss:f02}, SmoothedPacketLoss: {hop.HopInfo.PacketLoss:f2}, SP/LP: {hop.HopInfo.SentPackets}/{hop.HopInfo.LostPackets} for ttl: {hop.HopInfo.Ttl}");

                }
                else if (EnablePacketLossSmoothing && hop.HopInfo.Ttl <= maxTtl)
                {
                    var originalPacketLoss = hop.HopInfo.PacketLoss;
                    // Treats the smoothing loss as extra packets weighted by
                    // NumOfPerfPacketsPerHop. Example: 4 of 10 lost, smoothing 0 and weight 5 give
                    // 4/15*100 = 26.67%. LostPackets becomes ceil(26.67*10/100) = 3.
                    var newPacketLoss = ((float)hop.HopInfo.LostPackets + (smoothingPacketLoss * NumOfPerfPacketsPerHop)) / (hop.HopInfo.SentPackets + NumOfPerfPacketsPerHop) * 100;
                    hop.HopInfo.LostPackets = (int)Math.Ceiling(newPacketLoss * hop.HopInfo.SentPackets / 100);
                    Logger.Debug($"Without EndpointResults, originalPacketLoss: {originalPacketLoss:f02}, SmoothedPacketLoss: {hop.HopInfo.PacketLoss:f2}, SP/LP: {hop.HopInfo.SentPackets}/{hop.HopInfo.LostPackets} for ttl: {hop.HopInfo.Ttl}");
                }
            }
            Logger.InfoFormat($"Sent {NumOfPerfPacketsPerHop} Perf Probing Packets and found Reachable " +
                              "Endpoint with smoothing packet loss {0:f2}. Updating all hops' packet loss accordingly.",
                smoothingPacketLoss);
            // Recomputed once after every hop has been adjusted.
            job.UpdateEndpointMetrics();
        }

        /// <summary>
        /// Prefers the endpoint result merged with the path's last node. Without that node it
        /// returns the endpoint result alone; without an endpoint result it returns the highest
        /// loss among all results. The caller passes a non-empty list, so the final Max has input.
        /// </summary>
        private float GetSmoothingPacketLoss(ITracerouteJob job, IList<HopInfo> resultList)
        {
            Logger.Debug($"Start GetSmoothingPacketLoss for {job.TargetIp}");
            HopInfo endpoint = null;
            HopInfo lastRouter = null;

            var path = job.Paths.FirstOrDefault();
            if (path != null && path.DestinationReached)
            {
                var maxTtl = path.Nodes.Max(hop => hop.HopInfo.Ttl);
                // The endpoint result is the first one at or beyond the path's highest TTL.
                endpoint = resultList.FirstOrDefault(hopInfo => hopInfo.Ttl >= maxTtl);
                // check if the peak value comes from router before endpoint (e.g. ttl = maxTtl -1)
                // since initial ttl (default 20) might greater than actual hop, so routeHop might doesn't contain hop with ttl = maxTtl
                lastRouter = path.Nodes.FirstOrDefault(node => node.HopInfo != null && node.HopInfo.Ttl == maxTtl)?.HopInfo;
            }

            if (endpoint == null)
            {
                // Fallback when no result sits at or beyond the top TTL: match a result by the
                // target IP address.
                endpoint = resultList.FirstOrDefault(hopInfo => job.TargetIp.Equals(hopInfo.Ipaddr));
            }

            if (endpoint != null)
            {
                if (lastRouter != null)
                {
                    // A new HopInfo is built from the last node's counts, so the merge does not
                    // change the node on the path.
                    HopInfo mergedHop = new HopInfo { SentPackets = lastRouter.SentPackets, LostPackets = lastRouter.LostPackets, Ttl = lastRouter.Ttl, DestinationReached = lastRouter.DestinationReached };
                    HopInfoHelper.UpdateHopPacketLossWithPerfTest(mergedHop, endpoint, true);
                    Logger.Debug($"End GetSmoothingPacketLoss for {job.TargetIp} with new smooth packet loss {mergedHop.PacketLoss}");
                    return mergedHop.PacketLoss;
                }
                Logger.Debug($"End GetSmoothingPacketLoss for {job.TargetIp} with perf probing packet loss {endpoint.PacketLoss} at endpoint");
                return endpoint.PacketLoss;
            }

            var maxPacketLoss = resultList.Max(y => y.PacketLoss);
            Logger.Debug($"End GetSmoothingPacketLoss for {job.TargetIp} with max perf probing packet loss {maxPacketLoss}");
            return maxPacketLoss;
        }

        /// <summary>
        /// Cancel the job if the task was requested.
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="stage"></param>
        /// <param name="ct"></param>
        protected static void CancelJobIfRequested(IPAddress endpoint, string stage, CancellationToken ct)
        {
            // Logs the stage first, then throws OperationCanceledException for the caller to
            // handle.
            if (ct.IsCancellationRequested)
            {
                Logger.Debug($"Traceroute job for {endpoint?.ToString() ?? string.Empty} was cancelled at {stage}");
                ct.ThrowIfCancellationRequested();
            }
        }


        /// <summary>
        /// Try to establish tcp connection with target ip on target port to check if this is available 
        /// </summary>
        /// <param name="job"></param>
        /// <returns>True if tcp 3way handshaking success with the destination, false elsewise </returns>
        private bool CheckPortAvailable(ITracerouteJob job)
        {
            // Binds to the sender's local address with port 0, so the operating system picks the
            // local port; the using declaration disposes the client when the method returns.
            using var client = new TcpClient(new IPEndPoint(job.SenderSettings.LocalIpAddress, 0))
            {
                ReceiveTimeout = TcpConnectionTimeout
            };
            // The handshake result decides isPortAvailable; the connection itself is not used for
            // probing.
            bool isPortAvailable = client.ConnectWithTimeout(job.TargetIp, job.JobSettings.EndpointPort, TimeSpan.FromMilliseconds(TcpConnectionTimeout));

            // A successful connection is closed at once.
            if (client.Connected)
                client.Close();

            Logger.Info($"TCP 3way handshaking {(isPortAvailable ? "succeeded" : "failed")} with Endpoint: {job.TargetIp} on Port {job.JobSettings.EndpointPort} ");
            return isPortAvailable;
        }
    }
}
