/*
 * Accumulates trace results and counts the marked unique paths and edges seen for each endpoint,
 * with a reset.
 */
namespace ValteMex.NetPath.Agent.Probe.Traceroute.Results.Estimator
{
    internal  interface ITraceResultsCache
    {
        void ResetCache();
        void UpdateCache(TraceResults traceResults);
        int GetCountOfMarkedUniquePaths(string endpoint);
        int GetCountOfMarkedUniqueEdges(string endpoint);
    }
}
