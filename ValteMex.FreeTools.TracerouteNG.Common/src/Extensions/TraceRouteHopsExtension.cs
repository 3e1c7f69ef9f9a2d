/*
 * Computes a smoothed latency for each hop. ToHopResults turns the hops into TTL-ordered results,
 * with latency multiplied by 100 and rounded to a whole number. SmoothLatency then divides each
 * result's response time by 100 and writes it back to the hop with the same TTL. In effect,
 * latency is rounded to two decimals, and a missing or zero latency becomes 0.
 */
using ValteMex.FreeTools.TracerouteNG.Common.TraceRouteHopClients;
using ValteMex.NetPath.Probe.Contract.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteMex.FreeTools.TracerouteNG.Common.Extensions
{
    public static class TraceRouteHopsExtension
    {
        private static readonly double latencyScalingFactor = 100;

        public static void SmoothLatency(this IList<ITraceRouteHop> hops)
        {
            if (hops.Count == 0) return;

            List<IHopResult> hopResults = hops.ToHopResults();

            foreach (IHopResult hopResult in hopResults)
            {
                // With duplicate TTLs, each matching result writes to the first such hop, so the
                // last write wins.
                TraceRouteHop hop = (TraceRouteHop)hops.FirstOrDefault(h => h.Ttl == hopResult.Ttl);
                if (hop is null)
                {
                    continue;
                }

                hop.LatencySmoothed = hopResult.ResponseTime.GetValueOrDefault() / latencyScalingFactor;
            }
        }

        public static List<IHopResult> ToHopResults(this IList<ITraceRouteHop> hops)
        {
            var hopResults = new List<IHopResult>();
            // The loop casts each element to TraceRouteHop; null elements survive the cast and are
            // skipped below.
            foreach (TraceRouteHop hop in hops)
            {
                if (hop == null)
                {
                    continue;
                }

                // Example: 12.346 becomes 1234.6 and rounds to 1235, which SmoothLatency later
                // turns into 12.35.
                long? latencyReduced = hop.Latency.HasValue ? Convert.ToInt64(Math.Round(hop.Latency.Value * latencyScalingFactor)) : null;
                hopResults.Add(new HopResult
                {
                    IpAddr = hop.IpAddress,
                    LostPackets = hop.TotalTimeouts,
                    Ttl = hop.Ttl,
                    ResponseTime = latencyReduced == 0 ? null : latencyReduced,
                    SentPackets = hop.TotalPings
                });
            }

            return hopResults.OrderBy(h => h.Ttl).ToList();
        }
    }
}
