/*
 * Chapman-method completion estimator for one endpoint: it rejects results from another endpoint
 * with ArgumentException, returns the zero range when the results or the inherited UniquePaths or
 * UniqueEdges are empty, and otherwise converts the results to MrmCounts for the shared Chapman
 * calculation.
 */
using System;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Results.Estimator
{
    class ChapmanEstimator: CompletionEstimatorBase
    {
        public override PercentRange CalculateCompletionRatio(TraceResults results)
        {
            if (!results.EndpointId.Equals(EndpointId))
                throw new ArgumentException("TraceResults endpoint " + results.EndpointId +" do not match with estimator endpoint " + EndpointId);

            if (results.IsEmpty() || UniquePaths.IsEmpty || UniqueEdges.IsEmpty)
                return PercentRange.ZeroRange;

            var mrmCounts = ConvertToMrmCounts(results);
            return CalculateChapmanCompletionRatio(mrmCounts);
        }

        public ChapmanEstimator(string endpointId):base(endpointId, EstimationAlgorithmType.Chapman)
        {
        }
    }
}
