/*
 * Runs one TCP traceroute job to completion and reports its results through the supplied update
 * service. The synchronous entry point builds a job from the settings, then the outer async
 * overload works out a time budget and links it to the caller's token. The inner overload resolves
 * each endpoint to IPv4 runtime jobs, reports DNS failures, and checks sender settings. It then
 * runs traceroute rounds in parallel until a completion-ratio estimate or a round limit stops it.
 * The outcome is carried on the job object: its JobStatus (set through a cast to TracerouteJob),
 * TestResult and PcapFileName, which RunJob reads back.
 */
using ValteMex.NetPath.Agent.Probe.Traceroute.Util;
using ValteMex.NetPath.Probing.Common.Util;
using ValteMex.NetPath.Shared;
using ValteMex.NetPath.Shared.ErrorCodes;
using ValteMex.NetPath.Shared.Extensions;
using ValteMex.Orion.NetPath.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Codes = ValteMex.NetPath.Shared.ErrorCodes.Codes;
using ProbeContract = ValteMex.NetPath.Probe.Contract.Models;
using ProbeResults = ValteMex.NetPath.Probe.Contract.Results;

namespace ValteMex.NetPath.Agent.Probe.Traceroute
{
    public class JobRunner : ProbeContract.IJobRunner  
    {
        private static readonly Log Logger = new Log();
        /// <summary>
        /// Used twice: subtracted from the remaining time budget, and also the minimum run
        /// duration. A fifth of it (2000 ms) bounds the fallback failed-result creation after
        /// probing.
        /// </summary>
        private static readonly TimeSpan DurationReservedForTimeSkew = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Null when built with the public constructor. When set, GetTracerouteRunner returns this
        /// same instance for every runtime job and round instead of creating a new runner.
        /// </summary>
        private readonly ITracerouteRunner fixedRunner;
        /// <summary>
        /// When false, CreateFailedTestResultAsync skips the FQDN lookup and the path-result
        /// upload, but still builds the zero-valued test result.
        /// </summary>
        private readonly bool saveResults = true;

        public JobRunner()
        { }

        internal JobRunner(
            ITracerouteRunner runner, 
            bool saveResults = true)
        {
            this.fixedRunner = runner;
            this.saveResults = saveResults;
        }

        /// <summary>
        /// Blocks the calling thread until the whole async run has finished. The result is the
        /// status the async code wrote onto the job, not the boolean the task returns.
        /// </summary>
        public ProbeContract.JobStatus RunJob(
            ProbeContract.JobSettings jobSettings, 
            ProbeContract.IJobResultsUpdateService jobResultsUpdateService, 
            TimeSpan jobTimeout,
            CancellationToken cancellationToken)
        {
            var job = CreateInitialJob(jobSettings);
            // CreateInitialJob returns null only after logging the factory exception, so there is
            // nothing to run.
            if (job == null)
            {
                return ProbeContract.JobStatus.Failed;
            }

            var runJobTask = RunJobAsync(job, jobResultsUpdateService, jobTimeout, cancellationToken);
            runJobTask.ConfigureAwait(continueOnCapturedContext: false);
            runJobTask.Wait();

            return job.JobStatus;
        }

        /// <summary>
        /// Swallows any factory exception and turns it into a null job plus a logged error code.
        /// </summary>
        private Jobs.ITracerouteJob CreateInitialJob(ProbeContract.JobSettings jobSettings)
        {
            Jobs.ITracerouteJob job = null;
            try
            {
                job = Jobs.TcpTracerouteJobFactory.Default.CreateTracerouteJob(jobSettings);
            }
            catch (Exception ex)
            {
                var err = Codes.Probe.FailedToCreateTracerouteJob.From(ex);
                Logger.Error("Failed to create initial traceroute job:", err);
            }
            return job;
        }

        private async Task<bool> RunJobAsync(
            Jobs.ITracerouteJob job, 
            ProbeContract.IJobResultsUpdateService jobResultsUpdateService,
            TimeSpan jobTimeout,
            CancellationToken cancellationToken)
        {
            CancellationTokenSource linkedCancellation = null;
            CancellationTokenSource timeoutCancellation = null;

            try
            {
                // Remaining budget is the timeout minus the time already elapsed since
                // ProbeStartTime, minus the skew reserve. For example, a 5-minute timeout with 1
                // minute elapsed gives 5:00 - 1:00 - 0:10 = 3:50.
                var duration = jobTimeout
                    .Subtract(DateTime.UtcNow.Subtract(job.ProbeStartTime))
                    .Subtract(DurationReservedForTimeSkew);

                // Floors the budget so the job always gets at least 10 seconds. With 4:55 already
                // elapsed of a 5-minute timeout the raw value is -0:05, which becomes 0:10.
                if (duration < DurationReservedForTimeSkew)
                {
                    duration = DurationReservedForTimeSkew;
                }
                Logger.Info($"Starting Job {job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort} with timeout {duration}");

                timeoutCancellation = new CancellationTokenSource(duration);
                // The linked token fires on whichever comes first: the computed timeout or the
                // caller's cancellation.
                linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellation.Token, cancellationToken);

                // The inner overload handles cancellation inside its probing loop itself.
                // Cancellation raised during DNS-failure reporting or validation escapes to the
                // catch below and skips the JobRunResult upload.
                await RunJobAsync(job, jobResultsUpdateService, linkedCancellation.Token);

                // Reached in every case where the inner overload returns, including early
                // validation exits. The returned flag reflects only whether this upload succeeded.
                var isSucceed = await jobResultsUpdateService.UpdateTestResultAsync(new Results.JobRunResult(job));
                Logger.Info(
                    $"TestResult updating {(isSucceed ? "Succeed" : "failed")}. " +
                    $"Job {job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort} finished.");
                return isSucceed;
            }
            catch (OperationCanceledException ex)
            {
                ((Jobs.TracerouteJob)job).JobStatus = ProbeContract.JobStatus.Cancelled;
                Logger.Info($"Job {job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort} was cancelled: {ex.Message}");
                return true;    // job success.
            }
            catch (Exception ex)
            {
                ((Jobs.TracerouteJob)job).JobStatus = ProbeContract.JobStatus.Failed;
                Logger.Warn(
                    $"Job {job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort} encountered error: {ex.Message}",
                    Codes.Probe.TraceRouteJobFailedUnknownReason.From(ex));

                return false;   // job failed.
            }
            finally
            {
                linkedCancellation?.Dispose();
                timeoutCancellation?.Dispose();
            }
        }

        /// <summary>
        /// Pipeline: expand to per-address runtime jobs, validate, report DNS failures, and start
        /// capture. Then probe in rounds, build the TestResult in the finally block, and add a
        /// fallback single-node result if no edges were found.
        /// </summary>
        private async Task<Jobs.ITracerouteJob> RunJobAsync(
            Jobs.ITracerouteJob job, 
            ProbeContract.IJobResultsUpdateService jobResultsUpdateService,
            CancellationToken ct)
        {
            Logger.Info($"Doing trace route on ThreadID: {Thread.CurrentThread.ManagedThreadId} " +
                        $"for endpoint: {job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort}");

            // Create a list of jobs, one per endpoint
            var tasksRunTimeJobs = Jobs.TcpTracerouteJobFactory.Default.CreateJobsFromAllEndpoints(job)
                .Select(InitializeRuntimeJobsAsync)
                .ToList();

            // Resolution runs for all endpoint jobs concurrently. An exception from any of them
            // propagates out here, before the probing try block, so the outer overload marks the
            // job Failed.
            var results = await Task.WhenAll(tasksRunTimeJobs);
            // Flattens per-endpoint lists. For example, one endpoint resolving to three IPv4
            // addresses plus one endpoint failing DNS gives four runtime jobs, one of them a
            // failed job with a null TargetIp.
            var runTimeJobs = results.SelectMany(r => r).ToList();
            Logger.Info("Endpoints to probe: " + string.Join(",", runTimeJobs.Select(j => j.GetEndpointId())));

            // On a false result the fallback block further down is not reached. IsValid has
            // already set the status and TestResult, except when the list is empty, where nothing
            // on the job changes.
            if (!await IsValid(job, jobResultsUpdateService, ct, runTimeJobs))
            {
                return job;
            }

            // Partial DNS failure does not stop the job. Failed runtime jobs are reported as path
            // results here, and only the resolved ones are probed.
            await HandleDnsFailureJobs(runTimeJobs, jobResultsUpdateService, ct);

            // Get runtime jobs where Dns was successful
            var validRunTimeJobs = runTimeJobs.Where(r => r.DnsResolutionStatus != ProbeContract.DnsResolutionStatus.Failed).ToList();

            // Capture covers only the devices, local addresses and target IPs of the runtime jobs
            // that resolved.
            StartPCapRecorder(job, validRunTimeJobs);

            // Loop until the completion ratio is high enough or the max number of traceroute reached
            int probesSend = 0;

            // Holds paths found since the last estimation, and is reset after each estimate. The
            // estimator keeps its own cache across rounds, which supplies the unique edge and path
            // counts at the end.
            Results.TraceResults traceResults = new Results.TraceResults(job.GetEndpointId());
            Results.Estimator.PercentRange completionRatio = Results.Estimator.PercentRange.ZeroRange;
            Results.Estimator.SchumacherEschmeyerEstimator estimator = new Results.Estimator.SchumacherEschmeyerEstimator(job.GetEndpointId());
            try
            {
                int foundPaths = 0;
                while (true)
                {
                    var allProbes = new List<Task>();

                    // One task per resolved runtime job per round. Without a fixed runner, a fresh
                    // runner is chosen for each job in each round.
                    allProbes.AddRange(
                        validRunTimeJobs.Select(async runTimeJob =>
                        {
                            var retriesRunner = GetTracerouteRunner(runTimeJob, jobResultsUpdateService);
                            var paths = await retriesRunner.ExecuteAsync(runTimeJob, ct);
                            foreach (var path in paths)
                            {
                                traceResults.Update(path);
                                // Tasks can complete on different threads, so the shared counter
                                // is incremented atomically.
                                Interlocked.Increment(ref foundPaths);
                            }
                        }));

                    // Wait for all the probes
                    await Task.WhenAll(allProbes);
                    // Counts rounds, not individual packets: one increment per batch of parallel
                    // traceroutes.
                    probesSend++;

                    // Estimation waits until enough paths have accumulated. For example, with a
                    // minimum of 10 and 4 paths per round, it first runs after the third round (12
                    // paths), then the counter restarts from zero.
                    if (foundPaths >= ProbeContract.Settings.Instance.MinPathsForEstimation)
                    {
                        // Calculated the completion ratio
                        completionRatio = estimator.CalculateCompletionRatio(traceResults);
                        estimator.UpdateCache(traceResults);
                        traceResults.Reset();
                        foundPaths = 0;

                        // check the completion ratio
                        if (completionRatio.LowerBound > ProbeContract.Settings.Instance.CompletionRatioThreshold)
                        {
                            Logger.Info($"Job completed with completion ratio: {completionRatio}");
                            break;
                        }
                    }

                    // Check if we reached the number of probes with timeout.
                    if (ProbeContract.Settings.Instance.NumberOfProbes > 0 && probesSend >= ProbeContract.Settings.Instance.NumberOfProbes)
                    {
                        Logger.Info($"The number of probes reached the threshold: {ProbeContract.Settings.Instance.NumberOfProbes}. Stopping the task");
                        break;
                    }

                    Logger.Info($"Finish traceroute on ThreadID: {Thread.CurrentThread.ManagedThreadId} for endpoint: " +
                                $"{job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort} probeCount {probesSend}");

                    if (ProbeContract.Settings.Instance.ProbeInterval > 0)
                    {
                        // The delay observes the token, so a timeout during the pause ends the job
                        // as Cancelled rather than Succeeded.
                        await Task.Delay(TimeSpan.FromMilliseconds(ProbeContract.Settings.Instance.ProbeInterval), ct);
                    }
                }

                ((Jobs.TracerouteJob)job).JobStatus = ProbeContract.JobStatus.Succeeded;
            }
            catch (OperationCanceledException ex)
            {
                ((Jobs.TracerouteJob)job).JobStatus = ProbeContract.JobStatus.Cancelled;
                Logger.Info("Job cancelled for endpoint " + job.JobSettings.Endpoint + ": " + ex.Message);
            }
            catch (Exception ex)
            {
                ((Jobs.TracerouteJob)job).JobStatus = ProbeContract.JobStatus.Failed;
                Logger.Error($"Job failed for endpoint {job.JobSettings.Endpoint}: {ex}; Error code: {Codes.Probe.JobFailedDueToUnknownReason}");
            }
            finally
            {
                // Recording stops first so the capture file path is on the job before it is
                // returned. This block also runs after cancellation or failure, so a TestResult is
                // built for every outcome of the loop.
                StopPCapRecorder(job);
                // Final calculation
                if (!traceResults.IsEmpty())
                {
                    completionRatio = estimator.CalculateCompletionRatio(traceResults);
                    estimator.UpdateCache(traceResults);
                    traceResults.Reset();

                    Logger.Info($"Job is terminated with completion ratio: {completionRatio}");
                }

                var testResult = new ProbeResults.TestResult()
                {
                    UtcStartTime = job.ProbeStartTime,
                    AgentId = job.SenderSettings.AgentId,
                    Target = job.JobSettings.Endpoint,
                    Port = job.JobSettings.EndpointPort,
                    CompletionRatio = completionRatio.LowerBound,
                    UniqueEdgeCount = estimator.GetCountOfMarkedUniqueEdges(job.GetEndpointId()),
                    UniquePathCount = estimator.GetCountOfMarkedUniquePaths(job.GetEndpointId())
                };

                job.TestResult = testResult;

            }

            // A DNS-resolved job that found no edges gets a single-node result. This covers an
            // endpoint that could not be connected to, so it is still reported.
            if (job.DnsResolutionStatus != ProbeContract.DnsResolutionStatus.Failed && job.TestResult.UniqueEdgeCount == 0)
            {
                // Create a result with a single node to handle the case of connection error and increment probe fail count
                using (var timeout = new CancellationTokenSource())
                {
                    // 10 s / 5 = 2000 ms. This separate token is independent of the job's token,
                    // so the fallback can still run after the job was cancelled or timed out.
                    var millisecondsTimeout = Convert.ToInt32(DurationReservedForTimeSkew.TotalMilliseconds / 5);
                    timeout.CancelAfter(millisecondsTimeout);
                    try
                    {
                        // A null result keeps the TestResult built in the finally block. If the
                        // 2-second token fires, the callee marks the job Cancelled before
                        // rethrowing, and the catch here only logs, so the job ends Cancelled.
                        job.TestResult = await CreateFailedTestResultAsync(job, jobResultsUpdateService, false, timeout.Token) ?? job.TestResult;
                    }
                    catch (Exception e)
                    {
                        Logger.Warn(
                            "Encountered error when creating failed job results for endpoint "
                                + job.JobSettings.Endpoint + ": " + e.Message,
                            Codes.Probe.ErrorWhenCreatingFailedJobResults.From());
                    }
                }
            }

            Logger.Info($"Finish traceroute on ThreadID: {Thread.CurrentThread.ManagedThreadId} for endpoint: " +
                $"{job.JobSettings.Endpoint}:{job.JobSettings.EndpointPort}. " +
                $"Trace count:{probesSend}, Path count: {job.TestResult.UniquePathCount}");
            return job;
        }

        /// <summary>
        /// Builds failed-job path results for every runtime job whose DNS failed, and sends them in
        /// one batch. Nothing is sent when all resolved.
        /// </summary>
        private static async Task HandleDnsFailureJobs(
            List<Jobs.ITracerouteJob> runTimeJobs, 
            ProbeContract.IJobResultsUpdateService jobResultsUpdateService,
            CancellationToken ct)
        {
            // One dimensional path and pathResult results exist only on 'CreateFailedJob'.
            // The pathResults properties are updated on 'CreateFailedJob' and - One dimensional path on its constructor
            var failedJobsResults = runTimeJobs.Where(r => r.DnsResolutionStatus == ProbeContract.DnsResolutionStatus.Failed).ToList();
            if (failedJobsResults.Count > 0)
            {
                var pathResultsFromFailedJobs = failedJobsResults.SelectMany(
                    j => Jobs.TcpTracerouteJobFactory.Default.CreateFailedJob(j, dnsFailed: true).ConvertPathsToPathResults());
                await jobResultsUpdateService.UpdatePathResultsAsync(pathResultsFromFailedJobs.ToList(), ct);
            }
        }

        /// <summary>
        /// Returns true only when there is at least one runtime job, not all failed DNS, and every
        /// resolved job has sender settings with a packet device. On a false result it sets the
        /// job's status and TestResult itself.
        /// </summary>
        private async Task<bool> IsValid(Jobs.ITracerouteJob job, 
                                                         ProbeContract.IJobResultsUpdateService jobResultsUpdateService, 
                                                         CancellationToken ct, List<Jobs.ITracerouteJob> runTimeJobs)
        {
            if (runTimeJobs.Count == 0)
            {
                Logger.Info("No valid runtime job was found.");
                return false;
            }

            // All resolutions failed: the job counts as Succeeded with DNS marked Failed. The
            // failed result is built from the first runtime job.
            if (runTimeJobs.All(r => r.DnsResolutionStatus == ProbeContract.DnsResolutionStatus.Failed))
            {
                ((Jobs.TracerouteJob)job).JobStatus = ProbeContract.JobStatus.Succeeded;
                ((Jobs.TracerouteJob)job).DnsResolutionStatus = ProbeContract.DnsResolutionStatus.Failed;
                job.TestResult = await CreateFailedTestResultAsync(runTimeJobs[0], jobResultsUpdateService, true, ct);
                return false;
            }

            // If we are here - there are valid jobs, check that they have a Sender
            if (runTimeJobs.Where(j => j.DnsResolutionStatus != ProbeContract.DnsResolutionStatus.Failed) // Get jobs with successful Dns resolution
                .Any(j => j.SenderSettings == null // and without sender settings
                            || !j.SenderSettings.HasPacketDevice() // or those without device
                        ))
            {
                ((Jobs.TracerouteJob)job).JobStatus = ProbeContract.JobStatus.Failed;
                ((Jobs.TracerouteJob)job).DnsResolutionStatus = ProbeContract.DnsResolutionStatus.Failed;
                // Missing sender or device makes the whole job Failed and is also recorded as a
                // DNS failure. Any cancellation from the callee propagates to the outer overload.
                job.TestResult = await CreateFailedTestResultAsync(runTimeJobs[0], jobResultsUpdateService, true, ct);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Errors are logged, never thrown, because this runs inside a finally block. The capture
        /// file name is copied to the job only if capturing actually started.
        /// </summary>
        private void StopPCapRecorder(Jobs.ITracerouteJob job)
        {
            try
            {
                if (job.PacketRecorder == null)
                {
                    return;
                }

                Logger.Debug("Stopping job recording " + job.JobSettings.Endpoint);

                // Pass latest full file path to job
                if (job.PacketRecorder.CapturingStarted)
                {
                    job.PcapFileName = job.PacketRecorder.FullFilePath;
                }

                job.PacketRecorder.Dispose();
            }
            catch (Exception e)
            {
                Logger.Warn("Exception when stopping packet capture.", e);
            }
        }

        /// <summary>
        /// Capture needs the top-level job's sender settings to be the concrete SenderSettings type
        /// with the PcapRecordingEnabled property true (default false). Failures are logged, and
        /// probing continues without capture.
        /// </summary>
        private void StartPCapRecorder(Jobs.ITracerouteJob job, List<Jobs.ITracerouteJob> runTimeJobs)
        {
            try
            {
                var settings = job.SenderSettings as Jobs.SenderSettings;
                if (settings == null)
                {
                    return;
                }

                Logger.Debug("Starting job recording " + job.JobSettings.Endpoint);

                if (settings.Properties.Get("PcapRecordingEnabled", false))
                {
                    // Only runtime jobs whose sender settings are the concrete type contribute a
                    // device and local address. The target IP array is still taken from every
                    // runtime job passed in.
                    var senders = runTimeJobs.Select(j => j.SenderSettings)
                        .OfType<Jobs.SenderSettings>()
                        .ToList();
                    var devices = senders.Select(s => s.SenderPacketDevice);
                    var localIps = senders.Select(s => s.LocalIpAddress);

                    job.PacketRecorder = new PacketRecorder(
                        job.JobSettings.Endpoint,
                        job.JobSettings.EndpointPort,
                        devices.ToArray(),
                        localIps.ToArray(),
                        runTimeJobs.Select(j => j.TargetIp).ToArray(), // Filter out packets coming from any IP other than those of the endpoints
                        enabled: true,
                        enableAdvancedBpf: ProbeContract.Settings.Instance.EnableAdvancedBpf
                    );

                    job.PacketRecorder.StartRecording();
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Exception when starting packet capture", e);
            }
        }

        /// <summary>
        /// Chooses the runner per runtime job: the fixed runner if one was injected, otherwise
        /// connection-based or standard probing.
        /// </summary>
        private ITracerouteRunner GetTracerouteRunner(Jobs.ITracerouteJob job, ProbeContract.IJobResultsUpdateService jobResultsUpdateService)
        {
            var runner = fixedRunner; // is test mode
            if (runner != null)
            {
                runner.SetJobResultsUpdateService(jobResultsUpdateService);
                return runner;
            }

            // Connection-based probing needs the global setting on, and must not be disabled for
            // this job's settings in TimeoutHopsCache.
            if (ProbeContract.Settings.Instance.EnableConnectionBasedProbing &&
                !TimeoutHopsCache.Instance.IsConnectionBasedProbingDisabled(job.JobSettings))
            {
                return new ConnectionBasedRunner(jobResultsUpdateService);
            }

            return new StandardRunner(jobResultsUpdateService);
        }

        /// <summary>
        /// Create a test result for a job containing a single hop representing the endpoint with unknown node results.
        /// Used to rectify the situation in which an agent is unable to connect to an endpoint.
        /// </summary>
        private async Task<ProbeContract.ITestResult> CreateFailedTestResultAsync(
            Jobs.ITracerouteJob job,
            ProbeContract.IJobResultsUpdateService jobResultsUpdateService,
            bool dnsFailed,
            CancellationToken ct)
        {
            var failedJob = Jobs.TcpTracerouteJobFactory.Default.CreateFailedJob(
                job, dnsFailed);

            ProbeContract.ITestResult testResult;
            try
            {
                if (saveResults)
                {
                    await failedJob.UpdateFqdnAsync(ct);
                    await jobResultsUpdateService.UpdatePathResultsAsync(failedJob.ConvertPathsToPathResults(), ct);
                }

                testResult = new ProbeResults.TestResult()
                {
                    AgentId = failedJob.SenderSettings.AgentId,
                    Port = job.JobSettings.EndpointPort,
                    Target = failedJob.JobSettings.Endpoint,
                    UtcStartTime = failedJob.ProbeStartTime,
                    CompletionRatio = 0f,
                    UniqueEdgeCount = 0,
                    UniquePathCount = 0,
                    SentPackets = 0,
                    LostPackets = 0
                };
            }
            catch (OperationCanceledException)
            {
                ((Jobs.TracerouteJob)job).JobStatus = ProbeContract.JobStatus.Cancelled;
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warn("Error in CreateFailedTestResultAsync(" + job.JobSettings.Endpoint + "): "
                    + ex.Message, Codes.Probe.ErrorWhenCreatingFailedJobResults.From(ex));
                Logger.Info($"Finished probing {job.JobSettings.Endpoint} using source port {job.SourcePort}");
                return null;
            }
            return testResult;
        }

        /// <summary>
        /// Keeps only IPv4 addresses. For example, an endpoint resolving to one IPv6 and two IPv4
        /// addresses gives two runtime jobs.
        /// </summary>
        private async Task<List<Jobs.ITracerouteJob>> InitializeRuntimeJobsAsync(Jobs.ITracerouteJob job)
        {
            var targetIps = (await DnsResolver.Default.GetIpHostEntryAsync(job.JobSettings.Endpoint, false))
                    .Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .ToList();// get all IPv4 addresses

            if (targetIps.Count > 0)
            {
                // Sets the start time on the job passed in, and every runtime job created from it
                // shares this same timestamp.
                job.ProbeStartTime = DateTime.UtcNow;
                return targetIps.Select(targetIp => Jobs.TcpTracerouteJobFactory.Default.CreateTracerouteJob(job, targetIp, job.ProbeStartTime))
                    .ToList();
            }

            Logger.Debug("DNS resolution failed");

            // No IPv4 address produces one failed runtime job with a null TargetIp.
            // HandleDnsFailureJobs and IsValid detect it by its Failed DNS status.
            var failedJob = Jobs.TcpTracerouteJobFactory.Default.CreateFailedJob(job, true);
            ((Jobs.TracerouteJob)failedJob).TargetIp = null;

            return new List<Jobs.ITracerouteJob> { failedJob };
        }
    }
}
