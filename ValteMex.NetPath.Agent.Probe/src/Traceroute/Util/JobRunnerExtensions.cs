/*
 * Convenience overload that runs a job with a timeout but no cancellation token.
 */
using System;
using System.Threading;
using ValteMex.NetPath.Probe.Contract.Models;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    public static class JobRunnerExtensions
    {
        public static JobStatus RunJob(this IJobRunner jobRunner, JobSettings jobSettings, IJobResultsUpdateService jobResultsUpdateService, TimeSpan jobTimeout)
        {
            // An extension method can be called on a null receiver, so the null check is explicit.
            if (jobRunner == null)
            {
                throw new ArgumentNullException(nameof(jobRunner));
            }

            // CancellationToken.None means a caller cannot cancel the job through this overload.
            return jobRunner.RunJob(jobSettings, jobResultsUpdateService, jobTimeout, CancellationToken.None);
        }
    }
}
