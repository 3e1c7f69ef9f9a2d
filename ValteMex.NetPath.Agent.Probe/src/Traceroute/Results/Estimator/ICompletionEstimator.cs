/*
 * Estimates how complete the trace results are as a percent range, using a cache of marked paths
 * and edges for each endpoint.
 */
namespace ValteMex.NetPath.Agent.Probe.Traceroute.Results.Estimator
{
    internal interface ICompletionEstimator : ITraceResultsCache
    {
        PercentRange CalculateCompletionRatio(TraceResults results);
        EstimationAlgorithmType AlgorithmType { get; }
        string EndpointId { get; }
    }
}
