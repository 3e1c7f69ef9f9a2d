/*
 * Runs the shared packet-loss smoothing flow when the setting allows it. The flow pools every
 * path's first-round endpoint counts into one target loss percentage, then hands that target to
 * the subclass's per-path smoothing for each path in turn. Subclasses supply
 * SmoothingPathPacketLoss and SmoothingType, and can use the counting and reset helpers here.
 */
using System.Collections.Generic;
using System.Linq;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probe.Contract.Smoothing.PacketLoss;
using ValteMex.NetPath.Shared.Extensions;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Probing.Common.Smoothing.PacketLoss
{
    internal abstract class PacketLossSmoothing : IPacketLossSmoothing
    {
        private static readonly Log Log = new Log();

        /// <summary>
        /// Smooths the packet loss values obtained from the first round of probing to reduce the noise in all response hops in the given path.
        /// </summary>
        /// <param name="pathResults">A collection of paths</param>
        /// <param name="testResult">Test API result for wrapper probing</param>
        public void SmoothEndPointPacketLoss(IEnumerable<IPathResult> pathResults, ITestResult testResult = null)
        {
            if(!Settings.Instance.EnablePacketLossSmoothing)
            {
                Log.Info("EnablePacketLossSmoothing flag is set to false. Disable packet loss smoothing");
                return;
            }

            // Pack collection, if it's not already packed.
            IPathResult[] pathResultArray = pathResults as IPathResult[] ?? pathResults.ToArray();

            if (pathResultArray.IsNullOrEmpty())
            {
                Log.Debug("Skipping packet loss smoothing due to empty paths");
                return;
            }

            // The target is computed once over all paths, so every path is smoothed against the
            // same value.
            var targetEndpointPacketLoss = CalculateTargetEndpointPacketLoss(pathResultArray);
            foreach (var pathResult in pathResultArray)
            {
                SmoothingPathPacketLoss(pathResult, targetEndpointPacketLoss);
            }
        }

        protected abstract void SmoothingPathPacketLoss(IPathResult pathResult, float targetEndpointPacketLoss);
        public abstract SmoothingType SmoothingType { get; }

        /// <summary>
        /// Pools first-round endpoint counts across paths rather than averaging per-path
        /// percentages. For example, 1 lost of 10 and 3 lost of 10 give 4 of 20, a target of 20.
        /// </summary>
        protected virtual float CalculateTargetEndpointPacketLoss(IPathResult[] pathResults)
        {
            var totalLostPacketsAtFirstRound = GetEndpointPacketsAtFirstRound(pathResults, true);

            // To avoid dividing by zero
            float targetEndpointPacketLoss = 0; 
            // With no first-round losses at all the target stays 0, and the sent total is only
            // summed when losses exist.
            if (totalLostPacketsAtFirstRound > 0)
            {
                targetEndpointPacketLoss = (totalLostPacketsAtFirstRound * 100.0f) / GetEndpointPacketsAtFirstRound(pathResults, false);
            }
            return targetEndpointPacketLoss;
        }

        /// <summary>
        /// Sums either the lost or the sent first-round endpoint packets. Paths without a
        /// first-round record are left out of both sums, so they affect neither side of the ratio.
        /// </summary>
        protected int GetEndpointPacketsAtFirstRound(IEnumerable<IPathResult> pathResults, bool lostPacketOnly)
        {
            int totalEndpointPacketResult;
            if (lostPacketOnly)
            {
                totalEndpointPacketResult = pathResults.Where(r => r.EndpointPacketsAtFirstRound != null).Sum(p => p.EndpointPacketsAtFirstRound.LostPackets);
            } else
            {
                totalEndpointPacketResult = pathResults.Where(r => r.EndpointPacketsAtFirstRound != null).Sum(p => p.EndpointPacketsAtFirstRound.SentPackets);
            }
            Log.Debug($"Endpoint total {(lostPacketOnly ? "lost" : "")}packets from the first round probing: {totalEndpointPacketResult}.");

            return totalEndpointPacketResult;
        }

        /// <summary>
        /// Clears smoothed loss on responding hops but copies the raw count onto hops with no
        /// address, the same way the backward walk treats them.
        /// </summary>
        protected void ResetPacketLossToZero(IPathResult pathResult)
        {
            if (pathResult == null)
            {
                return;
            }

            foreach (var hop in pathResult.Hops.EmptyIfNull())
            {
                hop.SmoothedLostPackets = hop.IpAddr == null ? hop.LostPackets : 0;
            }
        }

    }
}
