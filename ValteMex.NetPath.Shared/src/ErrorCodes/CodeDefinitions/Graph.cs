/*
 * Supplies the numeric error codes for trace-route graph building, status population and edge or
 * node statistics, in the 40000 block from Codes.GraphRange, reached through Codes.Graph; every
 * getter returns a literal, so reading one through any instance yields the same number.
 */
namespace ValteMex.NetPath.Shared.ErrorCodes.CodeDefinitions
{
    public class Graph
    {
        /// <summary>
        /// Internal constructor; outside this assembly the only route to an instance is the
        /// Codes.Graph property, which allocates a new one per access.
        /// </summary>
        internal Graph()
        {
        }

        public int NoNodesReturnedToSetStatus { get { return 40000; } }
        public int NoBgpInfoForGraph { get { return 40001; } }
        public int FoundPotentialRoutingLoop { get { return 40002; } }
        public int EndpointHasZeroUsageSkippingEdgeContributionCalc { get { return 40003; } }
        public int EndpointHasPacketLossIssueSkippingEdgeContributionCalc { get { return 40004; } }
        public int EndpointHasLatencyIssueSkippingEdgeContributionCalc { get { return 40005; } }
        public int PopulationGraphStatusFailedDueToUnknownReason { get { return 40006; } }
        public int GraphStatusPopulatorFoundEmptyTestResultForUpdateAgentStatus { get { return 40007; } }
        public int GraphStatusPopulatorFoundNoAgentUpdateAgentStatus { get { return 40008; } }
        /// <summary>
        /// From 40009 onward the codes cover graph building, then the per-edge, per-graph and
        /// per-node operations from 40018 to 40031, each operation having its own number.
        /// </summary>
        public int BuildTraceRouteGraphFailed { get { return 40009; } }
        public int GetTraceRoutePathFailed { get { return 40010; } }
        public int BuilderCanNotFindNode { get { return 40011; } }
        public int BuilderFailedInMergeTimeoutHops { get { return 40012; } }
        public int BuilderUpdateTimeoutNode { get { return 40013; } }
        public int BuilderCanNotFindEdge { get { return 40014; } }
        public int BuilderCanNotRecordBgpData { get { return 40015; } }
        public int GetNetworkAsyncFailed { get { return 40016; } }
        public int StatusCalcInvalidMovingWindowSize { get { return 40017; } }
        public int TraceRouteEdgeAddMplsLabelFailed { get { return 40018; } }
        public int TraceRouteEdgeUpdateStatisticsFailed { get { return 40019; } }
        public int TraceRouteEdgeAddSourceGraphIdFailed { get { return 40020; } }
        public int TraceRouteGraphAddNetworkFailed { get { return 40021; } }
        public int TraceRouteGraphAddLocationFailed { get { return 40022; } }
        public int TraceRouteGraphAddTestFailed { get { return 40023; } }
        public int TraceRouteGraphAddNodeFailed { get { return 40024; } }
        public int TraceRouteGraphAddEdgeFailed { get { return 40025; } }
        public int TraceRouteGraphAddPathFailed { get { return 40026; } }
        public int TraceRouteGraphFinalizeFailed { get { return 40027; } }
        public int TraceRouteGraphSetDelineationOfResponsibilityFailed { get { return 40028; } }
        public int TraceRouteNodeUpdateStatisticsFailed { get { return 40029; } }
        public int TraceRouteNodeRemoveEdgeFailed { get { return 40030; } }
        public int TraceRouteNodeAddSourceGraphIdFailed { get { return 40031; } }
        public int TraceRouteStatisticsUpdateFailed { get { return 40032; } }
        /// <summary>
        /// Values jump from 40032 to 40035 here and from 40035 to 40037 below, so 40033, 40034 and
        /// 40036 are not assigned in this class.
        /// </summary>
        public int FindInternetDeviceNodes { get { return 40035; } }
        public int TraceRouteStatisticsAddFailed { get { return 40037; } }
        /// <summary>
        /// Like every value here, 40038 is produced by a getter, not a const, so it cannot serve as
        /// a switch label or attribute argument and is read at run time.
        /// </summary>
        public int TraceRouteGraphExceededUnmanagedInterfaceLimit { get { return 40038; } }
        public int CreateEgressInterfaceNodes { get { return 40039; } }
        /// <summary>
        /// 40040 is the highest value this class returns.
        /// </summary>
        public int CreateManagedEgressInterfaceNodes { get { return 40040; } }
    }
}
