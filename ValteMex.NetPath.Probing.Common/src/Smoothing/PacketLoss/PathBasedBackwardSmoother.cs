/*
 * Smooths packet loss backwards from the endpoint, so no hop shows more loss than the visible hops
 * after it. CalculateTargetEndpointPacketLoss turns first-round endpoint counts into a target
 * percentage, and it also rebuilds the field holding per-path tables of pooled, monotone per-TTL
 * loss. SmoothingPathPacketLoss reads that field, so the calculation must run first for the same
 * paths. It blends the target with the endpoint's own loss into a ceiling, then walks hops in
 * reverse, lowering the ceiling at each hop with less loss and writing SmoothedLostPackets as that
 * percentage of sent packets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValteMex.NetPath.Probe.Contract.Models;
using ValteMex.NetPath.Probe.Contract.Smoothing.PacketLoss;
using ValteMex.NetPath.Shared.Extensions;
using Log = ValteMex.Orion.NetPath.Logging.Log;

namespace ValteMex.NetPath.Probing.Common.Smoothing.PacketLoss
{
    internal class PathBasedBackwardSmoother : PacketLossSmoothing
    {
        /// <summary>
        /// It is replaced, not merged, on every target calculation.
        /// </summary>
        private Dictionary<string, Dictionary<int, HopPacketLoss>> smoothedHopPacketLossByPathId = new Dictionary<string, Dictionary<int, HopPacketLoss>>();
        private static readonly Log Log = new Log();

        public override SmoothingType SmoothingType => SmoothingType.PathBasedBackward;

        protected override float CalculateTargetEndpointPacketLoss(IPathResult[] paths)
        {
            var endpointPacketsAtFirstRound = GetEndpointPacketsAtFirstRound(paths, true);

            smoothedHopPacketLossByPathId = PopulateSmoothedHopPacketLossForUniquePaths(paths);

            float endpointPacketLoss = 0f;
            if (endpointPacketsAtFirstRound > 0)
            {
                // The result is 100 times the first count divided by the second. When the first
                // count is zero the result stays 0, and the divisor is never computed.
                endpointPacketLoss = (float)(endpointPacketsAtFirstRound * 100.0) /
                                        GetEndpointPacketsAtFirstRound(paths, false);
            }

            return endpointPacketLoss;
        }

        protected override void SmoothingPathPacketLoss(IPathResult pathResult, float targetEndpointPacketLoss)
        {
            if (pathResult == null)
            {
                return;
            }

            // For an unreached path the endpoint is null, so the ceiling is the target alone.
            IHopResult endpoint = pathResult.EndpointReached ? pathResult.Hops.LastOrDefault() : null;
            // A PathId missing from the table leaves the map null, and each hop then falls back to
            // its own PacketLoss.
            smoothedHopPacketLossByPathId.TryGetValue(pathResult.PathId, out Dictionary<int, HopPacketLoss> path_packet_losses);

            float endpoint_packet_loss = GetMaxHopPacketLoss(targetEndpointPacketLoss, endpoint, path_packet_losses);
            // A zero ceiling means no loss to spread, so the path is reset instead of walked.
            if (endpoint_packet_loss <= 0f)
            {
                ResetPacketLossToZero(pathResult);
                return;
            }

            // start backward smoothing from the end
            foreach (var hop in pathResult.Hops.EmptyIfNull().Reverse())
            {
                // Skip if this is a fake hop generated for MPLS
                if (hop.IpAddr == null)
                {
                    // Hops without an address keep their raw LostPackets.
                    hop.SmoothedLostPackets = hop.LostPackets;
                    continue;
                }
                // Use endpoint's packet loss to calculate number of lost packets
                if (hop == endpoint)
                {
                    // For example, 10 sent at a 30% ceiling gives 3 lost.
                    hop.SmoothedLostPackets = (0.01f * hop.SentPackets) * endpoint_packet_loss;
                    continue;
                }

                HopPacketLoss current_hop_loss = GetHopPacketLoss(path_packet_losses, hop);
                // A hop above the ceiling is capped. A hop at or below it becomes the new ceiling
                // for hops nearer the source. With a ceiling of 30, losses of 50, 10 and 20 met
                // from the end give 30, 10 and 10.
                if (current_hop_loss.PacketLoss > endpoint_packet_loss)
                {
                    hop.SmoothedLostPackets = (0.01f * hop.SentPackets) * endpoint_packet_loss;
                    continue;
                }

                endpoint_packet_loss = current_hop_loss.PacketLoss;
                hop.SmoothedLostPackets = (0.01f * hop.SentPackets) * endpoint_packet_loss;
            }
        }

        /// <summary>
        /// With an endpoint and a table, the ceiling is the mean of the target and the endpoint's
        /// table loss: target 20 and endpoint 40 give 30. Without either, the target is used as is.
        /// </summary>
        private static float GetMaxHopPacketLoss(float targetEndpointPacketLoss, IHopResult endpoint, Dictionary<int, HopPacketLoss> hopPacketLossByTtl)
        {
            if (targetEndpointPacketLoss <= 0)
                return 0;

            float endpoint_packet_loss = GetHopPacketLoss(hopPacketLossByTtl, endpoint).PacketLoss;
            if (endpoint != null && hopPacketLossByTtl != null)
            {
                // The negated comparison also sends a NaN loss to zero.
                if (!(endpoint_packet_loss > 0))
                    return 0;

                float retPct = 0.5f * (targetEndpointPacketLoss + endpoint_packet_loss);
                return retPct;
            }

            return targetEndpointPacketLoss;
        }

        /// <summary>
        /// A null hop counts as fully lost. A hop missing from the table uses its own PacketLoss.
        /// </summary>
        private static HopPacketLoss GetHopPacketLoss(Dictionary<int, HopPacketLoss> hopPacketLossByTtl, IHopResult hop)
        {
            if (hop == null)
            {
                return new HopPacketLoss {Ttl = -1, PacketLoss = 100};
            }

            if (hopPacketLossByTtl == null || !hopPacketLossByTtl.TryGetValue(hop.Ttl, out HopPacketLoss packetLoss))
            {
                packetLoss = new HopPacketLoss {Ttl = hop.Ttl, PacketLoss = hop.PacketLoss};
            }

            return packetLoss;
        }


        internal static Dictionary<string, Dictionary<int, HopPacketLoss>> PopulateSmoothedHopPacketLossForUniquePaths(IEnumerable<IPathResult> pathResults)
        {
            /** Goes through all unique paths
             * If hop is unreachable => assumes packet loss is 100%
             * For reachable hop => makes sure that packet lost is <= packet lost in any of the following reachable hops
             * Resulting packetLossByTtl is a ttl-packetloss dictionary for each unique path
             */
            Dictionary<string, HopPacketLoss[]> packetLossByTtlForAllPaths =
                pathResults
                    .GroupBy(p => p.PathId)
                    .ToDictionary(k => k.Key, v =>
                        {
                            // All results sharing a PathId are pooled per TTL. For example, 1 lost
                            // of 10 plus 3 lost of 10 gives 20%. A TTL where every hop lacks an
                            // address counts as 100%.
                            return v.SelectMany(p => p.Hops)
                                .GroupBy(h => h.Ttl)
                                .Select(x => new HopPacketLoss
                                {
                                    Ttl = x.Key,
                                    PacketLoss = x.All(h => h.IpAddr == null)
                                        ? 100f
                                        : 100f * x.Sum(y => y.LostPackets) / x.Sum(y => y.SentPackets),
                                })
                                .OrderBy(pl => pl.Ttl)
                                .ToArray();
                        }
                    );
            
            Dictionary<string, Dictionary<int, HopPacketLoss>> smoothedPacketLossByPathId = new Dictionary<string, Dictionary<int, HopPacketLoss>>();
            foreach (KeyValuePair<string, HopPacketLoss[]> pathPacketLoss in packetLossByTtlForAllPaths)
            {
                // Walking from the end, each loss below 100 is clamped to the running minimum of
                // later ones. With TTL losses 40, 100, 10, 20, TTL 1 becomes 10 and TTL 2 stays
                // 100.
                HopPacketLoss[] end_to_start = pathPacketLoss.Value.Reverse().Where(h => h.PacketLoss < 100).ToArray();
                if (end_to_start.Length > 0)
                {
                    // The clamps mutate the same objects held in Value, so the dictionary built
                    // below sees them.
                    end_to_start.Aggregate((h1, h2) =>
                    {
                        if (h2.PacketLoss > h1.PacketLoss)
                        {
                            h2.PacketLoss = h1.PacketLoss;
                        }

                        return h2;
                    });
                }

                if (Log.IsDebugEnabled)
                    Log.Debug("Packet Loss: " + string.Join(" > ", pathPacketLoss.Value.Reverse().Select(h => $"{h.PacketLoss}")));

                // TTLs are unique here because they were grouped above.
                smoothedPacketLossByPathId[pathPacketLoss.Key] = pathPacketLoss.Value.ToDictionary(h => h.Ttl, h => h);
            }

            return smoothedPacketLossByPathId;
        }

        /// <summary>
        /// This type is mutable and shared by reference between the per-path arrays and the per-TTL
        /// dictionaries.
        /// </summary>
        internal class HopPacketLoss
        {
            public int Ttl { get; set; }
            public float PacketLoss { get; set; }
        }
    }
}
