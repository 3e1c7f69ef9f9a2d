/*
 * Runs one traceroute job asynchronously and returns the paths it found, and accepts the service
 * that receives job result updates.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Probe.Contract.Models;

namespace ValteMex.NetPath.Agent.Probe.Traceroute
{
    internal interface ITracerouteRunner
    {
        Task<List<TraceRoutePath>> ExecuteAsync(ITracerouteJob job, CancellationToken cancellationToken);
        void SetJobResultsUpdateService(IJobResultsUpdateService jobResultsUpdateServiceInput);
    }
}
