/*
 * Supplies the numeric error codes for integration failures with NCM, node and role detection,
 * alerting, interfaces and flows, numbered without gaps from 50000 to 50021 in the block from
 * Codes.IntegrationRange, reached through Codes.Integration.
 */
namespace ValteMex.NetPath.Shared.ErrorCodes.CodeDefinitions
{
    public class Integration
    {
        /// <summary>
        /// Internal; Codes.Integration is the way callers outside this assembly obtain an instance,
        /// a new one per access.
        /// </summary>
        internal Integration()
        {
        }

        public int NcmWrongNodeIdDuringAddingNewNcmNode { get { return 50000; } }
        public int CannotIdentifyRoleDetectorDueToException { get { return 50001; } }
        public int NodeDetectorReadsNonExistingColumnsFromNodes { get { return 50002; } }
        public int IntegrationWithOrionFailedInTraceRouteGraphBuilder { get { return 50003; } }
        public int NoNcmConfigWasFoundForSpecificId { get { return 50004; } }
        /// <summary>
        /// Same name as Api.GetNcmConfigFailed but a different value, 50005 against 70014, so the
        /// enclosing class decides which code is meant.
        /// </summary>
        public int GetNcmConfigFailed { get { return 50005; } }
        /// <summary>
        /// Likewise GetNcmConfigDiffFailed is 50006 here and 70015 in Api.
        /// </summary>
        public int GetNcmConfigDiffFailed { get { return 50006; } }
        public int GetNcmConfigComparisons { get { return 50007; } }
        public int ErrorDuringQueryingNcmVersions { get { return 50008; } }
        public int NcmCannotParseIpAddressDuringAddingNode { get { return 50009; } }
        public int NcmCannotAddNodeBecauseNcmEntityIsNotInstalled { get { return 50010; } }
        public int AlertingIntegrationFailedDueToUnknownReason { get { return 50011; } }
        public int NodeIntegrationFailedDueToUnknownReason { get { return 50012; } }
        public int InterfaceIntegrationFailedDueToUnknownReason { get { return 50013; } }
        public int FlowIntegrationFailedDueToUnknownReason { get { return 50014; } }
        public int IssueIntegrationFailedDueToUnknownReason { get { return 50015; } }
        public int NcmIntegrationFailedDueToUnknownReason { get { return 50016; } }
        public int DetectorManagerRaisedExceptionWhenExecuteReaderWasExecuted { get { return 50017; } }
        public int DetectorManagerExecutionFailed { get { return 50018; } }
        public int DetectorManagerErrorInGetRole { get { return 50019; } }
        public int DetectorManagerErrorInGetRoles { get { return 50020; } }
        public int InterfaceIntegrationGenerateExtIdFailed { get { return 50021; } }
    }
}
