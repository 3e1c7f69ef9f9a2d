/*
 * Passes on either a job's test result or a batch of path results, and each call reports success
 * as a bool. Only the batch call takes a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ValteMex.NetPath.Probe.Contract.Models
{
    public interface IJobResultsUpdateService
    {
        Task<bool> UpdateTestResultAsync(IJobRunResult result);
        Task<bool> UpdatePathResultsAsync(List<IPathResult> paths, CancellationToken cancellationToken);
    }
}
