using System;
using System.Threading;

namespace ValteMex.NetPath.Probe.Contract.Models
{
    /// <summary>
    /// Interface for running jobs. Implementations should:
    /// 1. Stop performing tasks and cancel outstanding posts to server when the [cancelToken] is cancelled.
    /// 2. Stop performing tasks and cancel outstanding posts to server if execution time exceeds [timeout]
    /// </summary>
    public interface IJobRunner
    {
        /// <summary>
        /// Must stop and cancel its pending posts when the token fires or when jobTimeout passes.
        /// </summary>
        JobStatus RunJob(JobSettings jobSettings, IJobResultsUpdateService jobResultsUpdateService, TimeSpan jobTimeout, CancellationToken cancellationToken);
    }
}
