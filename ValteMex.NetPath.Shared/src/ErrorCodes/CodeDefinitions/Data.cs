/*
 * Supplies the numeric error codes for the data layer, covering service, probe and threshold
 * lookups, stored trace results and result smoothing, numbered without gaps from 60000 to 60042
 * inside the block that Codes.DataRange marks, and reached through Codes.Data.
 */
namespace ValteMex.NetPath.Shared.ErrorCodes.CodeDefinitions
{
    public class Data
    {
        /// <summary>
        /// Internal, so instances come only from this assembly, normally via the Codes.Data getter,
        /// which allocates one per read.
        /// </summary>
        internal Data()
        {
        }

        /// <summary>
        /// The block's own base value 60000 is a real code here, unlike the Probe and Bgp blocks,
        /// which start at 10001 and 20001.
        /// </summary>
        public int LongRunningQuery { get { return 60000; } }
        public int NoServiceAssignmentExistsForProbeOrService { get { return 60001; } }
        public int ServiceAssignmentDoesNotExist { get { return 60002; } }
        public int NoThresholdTypeFound { get { return 60003; } }
        public int NoServiceAssignmentThresholdsExistsForProbeOrService { get { return 60004; } }
        public int NoServiceExist { get { return 60005; } }
        public int NoOperationWithServiceIsAllowedServiceDoesNotExist { get { return 60006; } }
        public int NoProbeExist { get { return 60007; } }
        public int NoOperationWithProbeIsAllowedProbeDoesNotExist { get { return 60008; } }
        public int ErrorOccuredWhenDeletingEndpointServices { get { return 60009; } }
        public int UpdateDefaultEndpointServiceFailed { get { return 60010; } }
        public int StoringTraceRouteResultsFailed { get { return 60011; } }
        public int UpdatingLastProbeTimeAndStatusFailed { get { return 60012; } }
        public int StoringTraceRoutePollerResultsFailed { get { return 60013; } }
        public int FailedToRetrieveServiceMonitors { get { return 60014; } }
        public int FailedToRetrieveServiceMonitorProbeThresholds { get { return 60015; } }
        public int NoServiceMonitorProbeThresholdIsAvailable { get { return 60016; } }
        public int FailedToUpdateServiceMonitorProbeThresholds { get { return 60017; } }
        public int ServiceMonitorProbeThresholdsHasUnsupportedThresholdType { get { return 60018; } }
        /// <summary>
        /// Example trace: Codes.Data.ServiceMonitorProbeThresholdsIsOutOfRange constructs a Data
        /// object and its getter returns 60019; 60019 lies between DataRange 60000 and ApiRange
        /// 70000, which places it among the data-layer codes.
        /// </summary>
        public int ServiceMonitorProbeThresholdsIsOutOfRange { get { return 60019; } }
        public int FailedToDeleteServiceMonitorProbeThresholds { get { return 60020; } }
        public int FailedToRetrieveProbes { get { return 60021; } }
        public int FailedToRetrieveServiceMonitorProbes { get { return 60022; } }
        public int FailedToCreateServiceMonitorProbes { get { return 60023; } }
        public int FailedToUpdateServiceMonitorProbes { get { return 60024; } }
        public int FailedToDeleteServiceMonitorProbes { get { return 60025; } }
        public int FailedToDeleteServiceMonitor { get { return 60026; } }
        public int ServerMonitorHasNoValidId { get { return 60027; } }
        public int ServiceMonitorProbeIsInvalid { get { return 60028; } }
        public int ProbeIsInvalid { get { return 60029; } }
        public int FailedToConvertServiceMonitorProbeThresholdDueToIncorrectId { get { return 60030; } }
        public int ResolvingDnsNameFailed { get { return 60031; } }
        /// <summary>
        /// Getters are instance properties, not const fields, so these values cannot be used as
        /// switch case labels; compare them with if statements or equality checks instead.
        /// </summary>
        public int AsyncConnectionRetryWait { get { return 60032; } }
        public int WriteAsyncTraceData { get { return 60033; } }
        public int FailedToRetrieveAgentDrivingEngine { get { return 60034; } }
        public int NoServicePropertyExist { get { return 60035; } }
        public int NoOperationWithPropertyIsAllowedPropertyDoesNotExist { get { return 60036; } }
        public int FailedToUpdateServiceMonitorProbe { get { return 60037; } }
        public int GetGraphIssueAnalysisPatterns { get { return 60038; } }
        public int ErrorOccuredWhenUpdatingProbeStatus { get { return 60039; } }
        public int ErrorOccuredWhenSmoothingPacketLoss { get { return 60040; } }
        public int ErrorOccuredWhenSmoothingLatency { get { return 60041; } }
        /// <summary>
        /// 60042 is the highest value in this class, and no class here returns 60043 or any higher
        /// number below 70000.
        /// </summary>
        public int ErrorOccuredWhenAdjustingTestResult { get { return 60042; } }
    }
}
