/*
 * Merges a performance-test sample for one hop into the path-probing sample for the same hop and
 * picks the most severe status from a set of hops. UpdateHopPacketLossWithPerfTest changes the
 * probing hop in place: it fills a missing address, adds the packet counters, then sets the status
 * through ConsolidateHopStatus. Severity follows the numeric order of HopStatus values.
 */
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;
using ValteMex.NetPath.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    internal static class HopInfoHelper
    {
        private static readonly Log Logger = new Log();

        /// <summary>
        /// Only Timeout counts as packet loss.
        /// </summary>
        public static bool IsPacketLoss(HopStatus hopStatus) => hopStatus == HopStatus.Timeout;

        /// <summary>
        /// Highest declared HopStatus value, computed once and passed to the Max overload used in
        /// ConsolidateHopStatus.
        /// </summary>
        private static readonly HopStatus MaxHopStatus = Enum.GetValues(typeof(HopStatus)).Cast<HopStatus>().Max();

        public static void UpdateHopPacketLossWithPerfTest(HopInfo pathProbingHopInfo, HopInfo perfHopInfo, bool isEndPoint)
        {
            Logger.Debug($"Ttl: {pathProbingHopInfo.Ttl}, isEndPoint: {isEndPoint}, pathProbingHopInfo.SentPackets: {pathProbingHopInfo.SentPackets}, " +
                                                        $"pathProbingHopInfo.LostPackets: {pathProbingHopInfo.LostPackets}, pathProbingHopInfo.Hopstatus: {pathProbingHopInfo.Hopstatus}, " +
                                                        $"perfHopInfo.SentPackets: {perfHopInfo.SentPackets}, perfHopInfo.LostPackets: {perfHopInfo.LostPackets}, perfHopInfo.Hopstatus: {perfHopInfo.Hopstatus}");

            // The probing address wins; the perf address only fills a gap.
            if (pathProbingHopInfo.Ipaddr == null)
            {
                pathProbingHopInfo.Ipaddr = perfHopInfo.Ipaddr;
            }

            // Counters add up, e.g. 10 sent and 2 lost plus 5 sent and 1 lost gives 15 and 3, so
            // merging the same perf hop twice counts it twice.
            pathProbingHopInfo.SentPackets += perfHopInfo.SentPackets;
            pathProbingHopInfo.LostPackets += perfHopInfo.LostPackets;

            // The probing hop's status is still its old value here, so both original statuses are
            // compared.
            pathProbingHopInfo.Hopstatus = ConsolidateHopStatus(new List<HopInfo> { pathProbingHopInfo, perfHopInfo });

            Logger.Debug($"NOT applying pattern - pathProbingHopInfo.SentPackets: {pathProbingHopInfo.SentPackets}, " +
                                                        $"pathProbingHopInfo.LostPackets: {pathProbingHopInfo.LostPackets}, pathProbingHopInfo.Hopstatus: {pathProbingHopInfo.Hopstatus}");
        }

        /// <summary>
        /// Returns most severe status from the list
        /// </summary>
        public static HopStatus ConsolidateHopStatus(IEnumerable<HopInfo> hopInfoList)
        {
            // A null list yields None instead of throwing.
            if (hopInfoList == null)
            {
                return HopStatus.None;
            }

            return hopInfoList.Max(r => r.Hopstatus, MaxHopStatus);
        }
    }
}
