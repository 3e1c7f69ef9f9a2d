/*
 * Supplies the numeric error codes for probing: trace-route jobs and their pre-processing,
 * estimators, MAC and DNS resolution, record replay and pollers, in the 10000 block from
 * Codes.ProbeRange and reached through Codes.Probe. Each getter returns a literal, so the class
 * holds no state and every instance reports the same numbers.
 */
namespace ValteMex.NetPath.Shared.ErrorCodes.CodeDefinitions
{
    public class Probe
    {
        /// <summary>
        /// Internal constructor; the Codes.Probe getter builds a new instance on every read.
        /// </summary>
        internal Probe()
        {
        }

        /// <summary>
        /// The first code is 10001, so ProbeRange's own value 10000 names nothing in this class.
        /// </summary>
        public int TraceRouteJobFailedUnknownReason { get { return 10001; } }
        public int ErrorWhenCreatingFailedJobResults { get { return 10002; } }
        public int ConflictElementsInThePathsDuringHopsConvert { get { return 10003; } }
        public int CompletionEstimatorDegreeOfFreedomIsLessTheOne { get { return 10004; } }
        public int SchumacherEschmeyerEstimatedTotalSizeIsTooLow { get { return 10005; } }
        public int TraceRouteFoundDifferentRouterIps { get { return 10006; } }
        public int PortAvailabilityCheckError { get { return 10007; } }
        /// <summary>
        /// Numbering here is sparse: 10008 is skipped, and later 10015, 10021, 10023, 10024, 10026,
        /// 10032, 10035, 10038, 10039, 10042, 10053 and 10056 are also unassigned.
        /// </summary>
        public int DnsResolverFailedDuringRetrievingDataFromCache { get { return 10009; } }
        public int MacResolverFailedToGetRoutingTable { get { return 10010; } }
        public int FailedToConsolidateRoutesDueToDifferentIps { get { return 10011; } }
        public int FailedToConsolidateRoutesDueToMultipleIps { get { return 10012; } }
        public int HopsCannotBeConsolidatedDueToDifferentTls { get { return 10013; } }
        public int ConnectWithTimeoutFailed { get { return 10014; } }
        public int CollectorAdjustedProbeIntervalIsLessThanZero { get { return 10016; } }
        public int RecordReplayerCannotRemoveOldFile { get { return 10017; } }
        public int RecordPlayerWasUnableToFindTraceFile { get { return 10018; } }
        public int RecordPlayerWasUnableToFindBgpFile { get { return 10019; } }
        public int PollerHasNoPathResultsForEndpointService { get { return 10020; } }
        public int JobFailedDueToUnknownReason { get { return 10022; } }
        public int CannotCopyTcpTraceRouteJob { get { return 10025; } }
        public int TcpHeaderParsingFailed { get { return 10027; } }
        /// <summary>
        /// Values come from instance getters, not constants, so a switch on an error code cannot
        /// use Codes.Probe members as case labels; equality comparisons work instead.
        /// </summary>
        public int ChapmanStandardErrorshasMultiFactorLowerThanZero { get { return 10028; } }
        public int CompletionEstimatorHasPercentRangeOutOfRange { get { return 10029; } }
        public int SchumacherEstimatorEncounteredErrorsWhenUpdatingMrmCache { get { return 10030; } }
        public int SchumacherEstimatorEncounteredErrorsWhenRetrievingMrmCache { get { return 10031; } }
        public int StandardRunnerCanNotReinitialize { get { return 10033; } }
        public int StandardRunnerCanNotUpdatePathResults { get { return 10034; } }
        public int IpMacResolverFailedToMatchingInterfaceUsingBestInterfaceIndex { get { return 10036; } }
        public int IpMacResolverFailedToLoadLivePacketDevices { get { return 10037; } }
        public int IpMacResolverFailedWhenRetrievingLocalMacFromCache { get { return 10040; } }
        public int IpMacResolverFailedWhenCachingLocalMac { get { return 10041; } }
        public int ReplayingBgpDataFailedInCollector { get { return 10043; } }
        public int LicenseExpiredSkippingSavingResults { get { return 10044; } }
        /// <summary>
        /// 10045 to 10048 group the pre-processing stage failures, and 10049 to 10052 the record
        /// player's read and store failures.
        /// </summary>
        public int JobInPreProcessingStageIsNotFinished { get { return 10045; } }
        public int JobInPreProcessingIsMissingTheResults { get { return 10046; } }
        public int DeserializingJobResultFailed { get { return 10047; } }
        public int PreProcessingStatejobResultsAreNotValid { get { return 10048; } }
        public int RecordPlayerEncounteredErrorInReadingPollerResult { get { return 10049; } }
        public int RecordPlayerErrorDuringStoringBgpData { get { return 10050; } }
        public int RecordPlayerErrorDuringStoringPollerData { get { return 10051; } }
        public int RecordPlayerErrorInInjectiongBgpDataToService { get { return 10052; } }
        public int CommonPollerBaseRaisedExceptionInProcessingJob { get { return 10054; } }
        public int PollerResultBaseHasNotBeenInitialized { get { return 10055; } }
        public int FailedToCreateTracerouteJob { get { return 10057; } }
        public int IpMacResolverFoundNoMatchingInterface { get { return 10058; } }
        /// <summary>
        /// 10059 is the highest value here; everything from here to 19999 stays inside the Probe
        /// block, which ends where BgpRange begins.
        /// </summary>
        public int GoToNextStateFailed { get { return 10059; } }
    }
}
