/*
 * Supplies the numeric error codes for API-level operation failures, all in the 70000 block that
 * Codes.ApiRange marks, reached through Codes.Api, which builds a fresh stateless instance on each
 * read.
 */
namespace ValteMex.NetPath.Shared.ErrorCodes.CodeDefinitions
{
    public class Api
    {
        internal Api()
        {
        }

        /// <summary>
        /// Values are returned by instance getters rather than declared const, so they are not
        /// compile-time constants: they cannot appear in switch case labels or attribute arguments,
        /// and callers read the current value at run time instead of having it inlined.
        /// </summary>
        public int GetServiceMonitorProbesFailed { get { return 70000; } }
        public int DeleteServiceMonitorProbesFailed { get { return 70001; } }
        public int CreateAndUpdateServiceMonitorProbeThresholdsFailed { get { return 70002; } }
        public int DeleteServiceMonitorProbeThresholdsFailed { get { return 70003; } }
        public int CreateServiceMonitorProbesFailed { get { return 70004; } }
        public int UpdateServiceMonitorProbesFailed { get { return 70005; } }
        public int DataSecurityTrimmingFailed { get { return 70006; } }
        public int IntegrateGraphFailed { get { return 70007; } }
        public int GetTraceRouteTracesForTestFailed { get { return 70008; } }
        public int GetTraceRouteGraphFailed { get { return 70009; } }
        /// <summary>
        /// Numbering skips 70010 here, and later 70018 and 70026, so the values are not a dense
        /// sequence.
        /// </summary>
        public int ValidateServiceEndPointFailed { get { return 70011; } }
        public int AddNodeToNcmFailed { get { return 70012; } }
        public int GetGraphNcmChangesFailed { get { return 70013; } }
        public int GetNcmConfigFailed { get { return 70014; } }
        public int GetNcmConfigDiffFailed { get { return 70015; } }
        public int GetPerformanceDataAsyncFailed { get { return 70016; } }
        public int GetTraceRouteGraphJsonAsyncFailed { get { return 70017; } }
        public int GetTracesAsyncFailed { get { return 70019; } }
        public int GetNcmConfigHistoryFailed { get { return 70020; } }
        public int GetNcmConfigComparisonsFailed { get { return 70021; } }
        public int AddSupportedModulesFailed { get { return 70022; } }
        public int GetNcmAccountRole { get { return 70023; } }
        public int TraceRouteGraphProcessor { get { return 70024; } }
        public int TraceRouteGraphAnalysis { get { return 70025; } }
        public int TraceRouteResultProcessing { get { return 70027; } }
    }
}
