/*
 * Supplies the numeric error codes for BGP lookups, query and response threads, the statistics
 * client and the local BGP manager, in the 20000 block from Codes.BgpRange, reached through
 * Codes.Bgp.
 */
namespace ValteMex.NetPath.Shared.ErrorCodes.CodeDefinitions
{
    public class Bgp
    {
        /// <summary>
        /// Internal constructor; Codes.Bgp creates a new instance on every access, which costs only
        /// an allocation because the class has no fields.
        /// </summary>
        internal Bgp()
        {
        }

        /// <summary>
        /// The block's first used value is 20001, not 20000, so BgpRange itself names no code in
        /// this class.
        /// </summary>
        public int CachedEntryHasInvalidAsNumber { get { return 20001; } }
        public int IpAddressHasIllegalAddressFamily { get { return 20002; } }
        public int QueryCidrAsyncCannoGetBgpAnnouncement { get { return 20003; } }
        public int QueryAllAsyncCannoGetBgpAnnouncement { get { return 20004; } }
        /// <summary>
        /// The two threads each have a pair of codes, one for failing to stop within the timeout
        /// and one for not being created yet: 20005 and 20006 for the query thread, 20007 and 20008
        /// for the response thread.
        /// </summary>
        public int BgpQueryThreadDidNotStopWithinTimeout { get { return 20005; } }
        public int BgpQueryThreadIsNotCreatedYet { get { return 20006; } }
        public int ProcessResponseThreadDidNotStopWithinTimeout { get { return 20007; } }
        public int ProcessResponseThreadIsNotCreatedYet { get { return 20008; } }
        public int QueryForCidrFails { get { return 20009; } }
        public int QueryForDetailFails { get { return 20010; } }
        public int InMemoryCacheListReachedTheLimit { get { return 20011; } }
        public int StatisticsClientGetNullResponse { get { return 20012; } }
        public int BusinessLayerPluginFailedToStart { get { return 20013; } }
        public int BusinessLayerUnhandledException { get { return 20014; } }
        public int GeneratingCertificateForBgpServiceFailed { get { return 20015; } }
        /// <summary>
        /// Numbering jumps from 20015 to 20018 here, and from 20026 to 20029 below; 20016, 20017,
        /// 20027 and 20028 name no code in this class.
        /// </summary>
        public int BanStatusManagerRaisedExceptionWhenInitialized { get { return 20018; } }
        public int LocalBgpManagerFailedToStart { get { return 20019; } }
        public int LocalBgpManagerRunQueryTaskAsyncFailed { get { return 20020; } }
        public int LocalBgpManagerProcessCidrResponseAsyncFailed { get { return 20021; } }
        public int LocalBgpManagerProcessDetailResponseAsyncFailed { get { return 20022; } }
        public int LocalBgpManagerProcessResponseTaskFailed { get { return 20023; } }
        public int LocalBgpManagerProcessingCidrResponseFailed { get { return 20024; } }
        public int StatisticsClientReponseParsingFailed { get { return 20025; } }
        public int StatisticsClientRequestFailed { get { return 20026; } }
        public int LocalBgpResolverCannotCreateProxyForBgp { get { return 20029; } }
    }
}
