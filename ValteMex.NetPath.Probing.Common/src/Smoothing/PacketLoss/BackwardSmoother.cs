/*
 * Smooths packet loss on one path by walking its hops from the endpoint back toward the source, so
 * that no responding hop keeps more loss than the running cap set by the hops after it.
 * PacketLossSmoothing computes one target loss shared by all paths and passes it in.
 * GetMaxHopPacketLoss turns that target into this path's starting cap, and the walk then writes
 * SmoothedLostPackets on each hop.
 */
using System;
using System.Linq;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probe.Contract.Smoothing.PacketLoss;
using ValteMex.NetPath.Shared.Extensions;
using ValteMex.Orion.NetPath.Logging;

namespace ValteMex.NetPath.Probing.Common.Smoothing.PacketLoss
{
    internal class BackwardSmoother : PacketLossSmoothing
    {
        private static readonly Log Log = new Log();

        public override SmoothingType SmoothingType => SmoothingType.Backward;

        protected override void SmoothingPathPacketLoss(IPathResult pathResult, float targetEndpointPacketLoss)
        {
            if (pathResult == null)
            {
                return;
            }

            // The last hop counts as the endpoint only when the path reached it; otherwise
            // endpoint stays null and no hop is forced down to the cap.
            var endpoint = pathResult.EndpointReached ? pathResult.Hops.LastOrDefault() : null;
            var endpointPacketLossCap = GetMaxHopPacketLoss(pathResult, targetEndpointPacketLoss, endpoint);
            Log.Debug($"{pathResult} max endpoint packet loss: {endpointPacketLossCap}");

            // A cap of zero, for example when the shared target is zero, clears smoothed loss on
            // every responding hop instead of walking the path.
            if (endpointPacketLossCap <= 0)
            {
                ResetPacketLossToZero(pathResult);
                return;
            }

            // Walking backward, the cap only ever falls. Example with cap 8 and hop losses 0, 10,
            // 5, 20 from source to endpoint: the endpoint becomes 8 percent of its sent packets,
            // the hop at 5 keeps its count and lowers the cap to 5, the hop at 10 is cut to 5
            // percent, and the hop at 0 keeps its count and lowers the cap to 0.
            foreach (var hop in pathResult.Hops.EmptyIfNull().Reverse())
            {
                // Hops that did not answer have no loss to compare, so they keep the raw count and
                // leave the cap unchanged.
                if (hop.IpAddr == null)
                {
                    hop.SmoothedLostPackets = hop.LostPackets;
                    continue;
                }

                if (hop.PacketLoss > endpointPacketLossCap || hop == endpoint)
                {
                    // PacketLoss is a percentage, so 0.01 times sent packets times the cap gives a
                    // lost-packet count; for example, 20 sent at cap 8 gives 1.6.
                    hop.SmoothedLostPackets = 0.01f * hop.SentPackets * endpointPacketLossCap;
                }
                else
                {
                    endpointPacketLossCap = hop.PacketLoss;
                    hop.SmoothedLostPackets = hop.LostPackets;
                }
            }

            if (Log.IsDebugEnabled)
            {
                // The first hop is skipped, and hops without an address print as t.
                Log.Debug("Smoothed Path: " + string.Join("-", pathResult.Hops.Skip(1).Select(n =>
                    n.IpAddr.IsNull() ? "t" : $"[{n.Ttl}:{n.ResponseTime}:{n.SentPackets}:{n.LostPackets}:{n.SmoothedLostPackets}:{n.PacketLoss}]")));
            }
        }

        /// <summary>
        /// Starts from the shared target and, when the path reached its endpoint and that endpoint
        /// has first-round packets sent, narrows it using the endpoint's own numbers.
        /// </summary>
        private static float GetMaxHopPacketLoss(IPathResult pathResult, float targetEndpointPacketLoss, IHopResult endpoint)
        {
            if (targetEndpointPacketLoss <= 0)
            {
                return 0;
            }

            var maxHopPacketLoss = targetEndpointPacketLoss;
            if (endpoint != null)
            {
                var endpointSentPacketsAtFirstRound = pathResult.EndpointPacketsAtFirstRound?.SentPackets ?? 0;
                if (endpointSentPacketsAtFirstRound > 0)
                {
                    var length = pathResult.Length;
                    // Counts hops with losses, leaving out the last hop; paths of two hops or
                    // fewer count as zero.
                    var hopsWithPacketLossTotalCount = length > 2 ? pathResult.Hops.Take(length - 1).Count(h => h.LostPackets > 0) : 0;
                    var targetEndpointPacketLossCap = (100f * pathResult.EndpointPacketsAtFirstRound.LostPackets) / endpointSentPacketsAtFirstRound;
                    var endpointMaxPacketLoss = endpoint.PacketLoss;
                    // When more than one earlier hop lost packets but the endpoint lost none in
                    // the first round, the shared target is kept. Otherwise the cap is the lower
                    // of the first-round loss and the endpoint's current loss: 2 lost of 10 sent
                    // gives 20, and an endpoint at 15 then gives 15.
                    maxHopPacketLoss = hopsWithPacketLossTotalCount > 1 && pathResult.EndpointPacketsAtFirstRound.LostPackets == 0
                        ? targetEndpointPacketLoss
                        : Math.Min(targetEndpointPacketLossCap, endpointMaxPacketLoss);
                }
            }

            return maxHopPacketLoss;
        }
    }
}
